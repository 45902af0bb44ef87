/*
 * Test command that writes the Device Manager configuration of the editor in front to a
 * user-chosen text file; the base class handles visibility, the save dialog and the adapter
 * lookup.
 */
using _3S.CoDeSys.Core.Components;

namespace Galvitec.DeviceManager
{
	[TypeGuid("{0AE264E7-40FF-44A7-A8BC-53B2BD7E4187}")]
	public class DumpDeviceManagerConfigurationCommand : AbstractDeviceManagerTestCommand
	{
		/// <summary>
		/// The batch command words are devicemanagertest dumpconfiguration, and the default file
		/// name ends in _Configuration.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[2] { "devicemanagertest", "dumpconfiguration" };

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
				return "Dump Device Manager Configuration...";
			}
		}

		public override string Description
		{
			get
			{
				return "Dumps the Device Manager configuration to a file";
			}
		}

		protected override string FileNamePostfix
		{
			get
			{
				return "Configuration";
			}
		}

		/// <summary>
		/// Called only with a non-null adapter and the single path from the batch arguments.
		/// </summary>
		protected override void ExecuteBatchSpecific(IDeviceManagerEditorTestAdapter deviceManagerEditor, string filePath)
		{
			deviceManagerEditor.DumpDeviceManagerConfiguration(filePath);
		}
	}
}
