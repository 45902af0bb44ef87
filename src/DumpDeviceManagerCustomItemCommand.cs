/*
 * Test command that writes the Device Manager custom item of the editor in front to a user-chosen
 * text file; the base class supplies visibility, the save dialog and the adapter lookup.
 */
using _3S.CoDeSys.Core.Components;

namespace Galvitec.DeviceManager
{
	[TypeGuid("{383A7406-6685-4882-A36F-E5B42287D1F2}")]
	public class DumpDeviceManagerCustomItemCommand : AbstractDeviceManagerTestCommand
	{
		/// <summary>
		/// The batch command words are devicemanagertest dumpcustomitem, and the default file name
		/// ends in _CustomItem.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[2] { "devicemanagertest", "dumpcustomitem" };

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
				return "Dump Device Manager Custom Item...";
			}
		}

		public override string Description
		{
			get
			{
				return "Dumps the Device Manager custom item to a file";
			}
		}

		protected override string FileNamePostfix
		{
			get
			{
				return "CustomItem";
			}
		}

		/// <summary>
		/// Runs only once the base class has found an adapter and received exactly one path.
		/// </summary>
		protected override void ExecuteBatchSpecific(IDeviceManagerEditorTestAdapter deviceManagerEditor, string filePath)
		{
			deviceManagerEditor.DumpDeviceManagerCustomItem(filePath);
		}
	}
}
