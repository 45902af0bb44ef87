/*
 * Hides, disables and stops the IDE's disable-device command while a module, a sub-bus or a
 * sub-bus port inside the device manager tree is the selected node. Each of the four overrides
 * repeats the same selection test against the primary project through ObjectsHelper, and only when
 * the test fails hands the call on to the wrapped command. GetEnabled and IsVisible return false
 * for such a node, and CreateBatchArguments and ExecuteBatch repeat the test so neither step
 * depends on the menu state.
 */
namespace Galvitec.DeviceManager
{
	using _3S.CoDeSys.Core;
	using _3S.CoDeSys.Core.Commands;
	using _3S.CoDeSys.Core.Components;
	using _3S.CoDeSys.Core.Objects;
	using _3S.CoDeSys.DeviceObject;
	using System;

	/// <summary>
	/// Replaces the IDE's own disable-device command, named by OriginalCommandGuid, and blocks it
	/// for module, sub-bus and sub-bus port nodes.
	/// </summary>
	[TypeGuid("{A605F590-9FFC-4F31-868F-56E514038D40}")]
	public class CustomizedDisableDeviceCommand : AbstractCustomizedDeviceCommand
	{
		public override Guid OriginalCommandGuid
		{
			get
			{
				return Constants.GUID_DISABLEDEVICECOMMAND;
			}
		}

		public override string[] CreateBatchArguments(bool bInvokedByContextMenu, IStandardCommand originalCommand)
		{
			// Only the module, sub-bus and port outputs decide; a selected system bus node with
			// none of them set still reaches the original command.
			IDeviceObject systemBusDevice;
			IDeviceObject moduleDevice;
			IDeviceObject subBusDevice;
			IDeviceObject subBusSubDevice;
			// Applies only when exactly one node is selected and it is a module, a sub-bus or a
			// sub-bus port. With no project, no selection or several nodes selected, the original
			// command behaves as usual.
			if (APEnvironment.Engine.Projects.PrimaryProject != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
				ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle, APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice) &&
				(moduleDevice != null || subBusDevice != null || subBusSubDevice != null))
			{
				// An empty argument array stands for the blocked case; ExecuteBatch repeats the
				// test rather than relying on these arguments.
				return new string[] { };
			}

			// The newer interface takes the context-menu flag; older commands get the
			// parameterless call and lose that flag.
			IStandardCommand2 command = originalCommand as IStandardCommand2;
			if (command != null)
			{
				return command.CreateBatchArguments(bInvokedByContextMenu);
			} 
			else
			{
				return originalCommand.CreateBatchArguments();
			}
		}

		public override void ExecuteBatch(string[] arguments, ICommand originalCommand)
		{
			IDeviceObject systemBusDevice;
			IDeviceObject moduleDevice;
			IDeviceObject subBusDevice;
			IDeviceObject subBusSubDevice;
			if (APEnvironment.Engine.Projects.PrimaryProject != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
				ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle, APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice) &&
				(moduleDevice != null || subBusDevice != null || subBusSubDevice != null))
			{
				// Returns without calling the original, so nothing is disabled.
				return;
			}

			originalCommand.ExecuteBatch(arguments);
		}

		public override bool GetEnabled(ICommand originalCommand)
		{
			IDeviceObject systemBusDevice;
			IDeviceObject moduleDevice;
			IDeviceObject subBusDevice;
			IDeviceObject subBusSubDevice;
			// The selection is read on each query, so the result follows whatever is selected at
			// that moment.
			if (APEnvironment.Engine.Projects.PrimaryProject != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
				ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle, APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice) &&
				(moduleDevice != null || subBusDevice != null || subBusSubDevice != null))
			{
				return false;
			}

			return originalCommand.Enabled;
		}

		public override bool IsVisible(bool bContextMenu, ICommand originalCommand)
		{
			IDeviceObject systemBusDevice;
			IDeviceObject moduleDevice;
			IDeviceObject subBusDevice;
			IDeviceObject subBusSubDevice;
			if (APEnvironment.Engine.Projects.PrimaryProject != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes != null &&
				APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
				ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle, APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice) &&
				(moduleDevice != null || subBusDevice != null || subBusSubDevice != null))
			{
				return false;
			}

			// Otherwise visibility, like the enabled state in GetEnabled, comes from the wrapped
			// command with the same context-menu flag.
			return originalCommand.IsVisible(bContextMenu);
		}
	}
}
