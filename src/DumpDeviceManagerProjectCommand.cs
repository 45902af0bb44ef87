/*
 * Test command that writes the Device Manager project of the editor in front to a user-chosen text
 * file; the base class supplies visibility, the save dialog and the adapter lookup.
 */
using _3S.CoDeSys.Core.Components;

namespace Galvitec.DeviceManager
{
	[TypeGuid("{A5148781-81EB-47F4-B8A8-EFEF6839FD04}")]
	public class DumpDeviceManagerProjectCommand : AbstractDeviceManagerTestCommand
	{
		/// <summary>
		/// The batch command words are devicemanagertest dumpproject, and the default file name
		/// ends in _Project.
		/// </summary>
		private static readonly string[] BATCH_COMMAND = new string[2] { "devicemanagertest", "dumpproject" };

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
				return "Dump Device Manager Project...";
			}
		}

		public override string Description
		{
			get
			{
				return "Dumps the Device Manager project to a file";
			}
		}

		protected override string FileNamePostfix
		{
			get
			{
				return "Project";
			}
		}

		/// <summary>
		/// Reached only with a non-null adapter and exactly one path.
		/// </summary>
		protected override void ExecuteBatchSpecific(IDeviceManagerEditorTestAdapter deviceManagerEditor, string filePath)
		{
			deviceManagerEditor.DumpDeviceManagerProject(filePath);
		}
	}
}
