namespace Galvitec.DeviceManager
{
	using System;
	using System.Runtime.InteropServices;
	using System.Threading.Tasks;
	using _3S.CoDeSys.Core.Messages;
	using _3S.CoDeSys.Core.Messages.Implementation;
	using _3S.CoDeSys.Core;

	[ComVisible(true),
	ClassInterface(ClassInterfaceType.AutoDual)]
	public class DeviceManagerConsumer
	{
		public bool ProjectModified{ get; set; }

		public bool IgnoreProjectModified { get; set; }

		private readonly int _projectHandle;
		private readonly Guid _objectGuid;

		public DeviceManagerConsumer()
		{
			_projectHandle = -1;
			_objectGuid = Guid.Empty;
		}

		public DeviceManagerConsumer(Int32 projectHandle, Guid objectGuid)
		{
			_projectHandle = projectHandle;
			_objectGuid = objectGuid;
		}

		[ComVisible(true)]
		public async Task setProjectModified()
		{
			// Runs on a pool thread; while IgnoreProjectModified is true the call leaves
			// ProjectModified unchanged, and it never clears the flag.
			await Task.Run(() =>
			{
				if (!IgnoreProjectModified)
				{
					ProjectModified = true;
				}
			});
		}

		[ComVisible(true)]
		public async Task notifyError(String message)
		{
			await Task.Run(() =>
			{
				// Message storage is updated on the primary thread, with the delegate marshalled
				// there from the pool thread.
				APEnvironment.Engine.InvokeInPrimaryThread(new VoidDelegate(() =>
				{
					var messageObj = new DeviceManagerMessage(message, Severity.Error, _projectHandle, _objectGuid);
					APEnvironment.MessageStorage.AddMessage(DeviceManagerMessageCategory.Instance, messageObj);
				}), null, true);
			});
		}

		private delegate void VoidDelegate();
	}
}
