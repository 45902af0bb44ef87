/*
 * Test command that writes the Device Manager device of the editor in front to a user-chosen text
 * file; the base class supplies visibility, the save dialog and the adapter lookup.
 */
using _3S.CoDeSys.Core.Components;

namespace Galvitec.DeviceManager
{
	[TypeGuid("{D016F869-56EC-4022-9D9C-DF3F5011C07B}")]
	public class DumpDeviceManagerDeviceCommand : AbstractDeviceManagerTestCommand
	{
		/// <summary>
		/// The batch command words are devicemanagertest dumpdevice, and the default file name ends
		/// in _Device.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[2] { "devicemanagertest", "dumpdevice" };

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
				return "Dump Device Manager Device...";
			}
		}

		public override string Description
		{
			get
			{
				return "Dumps the Device Manager device to a file";
			}
		}

		protected override string FileNamePostfix
		{
			get
			{
				return "Device";
			}
		}

		/// <summary>
		/// Reached only with a non-null adapter and the one path argument.
		/// </summary>
		protected override void ExecuteBatchSpecific(IDeviceManagerEditorTestAdapter deviceManagerEditor, string filePath)
		{
			deviceManagerEditor.DumpDeviceManagerDevice(filePath);
		}
	}
}
