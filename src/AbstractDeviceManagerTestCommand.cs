/*
 * Base class for test commands that write part of the Device Manager editor's state to a text
 * file. In the UI, CreateBatchArguments first asks for a target path with a save dialog.
 * ExecuteBatch then takes that single path, finds the test adapter of the editor in front, and
 * passes both to the subclass's ExecuteBatchSpecific. Subclasses only supply the names, the batch
 * command words and a file name suffix.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Objects;

namespace Galvitec.DeviceManager
{
	public abstract class AbstractDeviceManagerTestCommand : IStandardCommand, ICommand
	{
		public abstract string[] BatchCommand { get; }

		public abstract string Name { get; }

		public abstract string Description { get; }

		protected abstract string FileNamePostfix { get; }

		protected abstract void ExecuteBatchSpecific(IDeviceManagerEditorTestAdapter deviceManagerEditor, string filePath);

		public Guid Category
		{
			get
			{
				return DeviceManagerTestCommandCategory.TypeGuid;
			}
		}

		public string ToolTipText
		{
			get
			{
				return Description;
			}
		}

		public Icon SmallIcon
		{
			get
			{
				return null;
			}
		}

		public Icon LargeIcon
		{
			get
			{
				return SmallIcon;
			}
		}

		public bool Enabled
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// The command is hidden in context menus, and whenever the front view is not an editor
		/// that yields a test adapter.
		/// </summary>
		public bool IsVisible(bool bContextMenu)
		{
			IEditor editor = APEnvironment.Engine.Frame.EditorViewInFront as IEditor;
			return editor != null && EditorsHelper.GetDeviceManagerEditorTestAdapter(editor) != null && !bContextMenu;
		}

		public string[] CreateBatchArguments()
		{
			IEditor editor = APEnvironment.Engine.Frame.EditorViewInFront as IEditor;
			if (editor != null)
			{
				IMetaObject metaObject = editor.GetObjectToRead();
				// Slashes in the object name become underscores, so an object named A/B with
				// suffix Device is offered as A_B_Device, with .txt as the default extension.
				SaveFileDialog dialog = new SaveFileDialog
				{
					DefaultExt = ".txt",
					Filter = "Text files (*.txt)|*.txt",
					FileName = metaObject.Name.Replace("/", "_") + "_" + FileNamePostfix
				};
				if (dialog.ShowDialog(APEnvironment.FrameForm) == DialogResult.OK)
				{
					return new string[1] { dialog.FileName };
				}
			}
			// An empty array means there was no editor or the dialog was cancelled, and
			// ExecuteBatch then does nothing.
			return new string[0];
		}

		public void ExecuteBatch(string[] arguments)
		{
			if (arguments == null || arguments.Length != 1)
			{
				return;
			}
			IEditor editor = APEnvironment.Engine.Frame.EditorViewInFront as IEditor;
			if (editor != null)
			{
				IDeviceManagerEditorTestAdapter adapter = EditorsHelper.GetDeviceManagerEditorTestAdapter(editor);
				if (adapter != null)
				{
					ExecuteBatchSpecific(adapter, arguments[0]);
				}
			}
		}

		public void AddedToUI()
		{
		}

		public void RemovedFromUI()
		{
		}
	}
}
