/*
 * Test command that writes the Device Manager device setup of the editor in front to a user-chosen
 * text file; the base class supplies visibility, the save dialog and the adapter lookup.
 */
using _3S.CoDeSys.Core.Components;

namespace Galvitec.DeviceManager
{
	[TypeGuid("{5EAC60F8-BBBC-4301-8028-C5BF69ACAA83}")]
	public class DumpDeviceManagerDeviceSetupCommand : AbstractDeviceManagerTestCommand
	{
		/// <summary>
		/// The batch command words are devicemanagertest dumpdevicesetup, and the default file name
		/// ends in _DeviceSetup.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[2] { "devicemanagertest", "dumpdevicesetup" };

		public override string[] BatchCommand
		{
			get
			{
				return BATCH_COMMAND;
			}
		}

		public override string Name
		{
			get
			{
				return "Dump Device Manager Device Setup...";
			}
		}

		public override string Description
		{
			get
			{
				return "Dumps the Device Manager device setup to a file";
			}
		}

		protected override string FileNamePostfix
		{
			get
			{
				return "DeviceSetup";
			}
		}

		/// <summary>
		/// Called only after the base class has checked the arguments and found an adapter.
		/// </summary>
		protected override void ExecuteBatchSpecific(IDeviceManagerEditorTestAdapter deviceManagerEditor, string filePath)
		{
			deviceManagerEditor.DumpDeviceManagerDeviceSetup(filePath);
		}
	}
}
