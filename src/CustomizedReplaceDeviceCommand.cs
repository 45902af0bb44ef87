/*
 * Customizes the replace-device command with the same rule as the insert-device customization. A
 * single selected node that ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice accepts, and for
 * which it reports a module, sub-bus or sub-bus sub-device, makes the command disabled, hidden,
 * argument-free and inert. A match reporting none of those three devices, or any non-matching
 * selection, leaves every member to the original command. Each query recomputes the match from the
 * primary project's current selection, so nothing is cached between the enable check and
 * execution.
 */
using System;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.DeviceObject;

namespace Galvitec.DeviceManager
{
    [TypeGuid("{451AF49E-2D34-467C-AECF-8650913C52DB}")]
    public class CustomizedReplaceDeviceCommand : AbstractCustomizedDeviceCommand
    {
        #region ICustomizedStandardCommand Members

        public override Guid OriginalCommandGuid
        {
            get
            {
                return Constants.GUID_REPLACEDEVICECOMMAND;
            }
        }

        /// <summary>
        /// An empty array is returned only for a match with a deeper device. A system-bus-only
        /// match drops out of the inner if and builds the original arguments.
        /// </summary>
        public override string[] CreateBatchArguments(bool bInvokedByContextMenu, _3S.CoDeSys.Core.Commands.IStandardCommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            // Short-circuiting guards the SelectedSVNodes[0] access, so zero or several selected
            // nodes go straight to the original command.
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                if (null != moduleDevice || null != subBusDevice || null != subBusSubDevice)
                {
                    return new string[0];
                }
            }
            IStandardCommand2 command2 = originalCommand as IStandardCommand2;
            if (null != command2)
            {
                return command2.CreateBatchArguments(bInvokedByContextMenu);
            }
            return originalCommand.CreateBatchArguments();
        }

        /// <summary>
        /// Execution repeats the check instead of relying on GetEnabled. A call that arrives while
        /// a deeper device is selected returns before the original runs, whatever arguments were
        /// supplied.
        /// </summary>
        public override void ExecuteBatch(string[] arguments, _3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                if (null != moduleDevice || null != subBusDevice || null != subBusSubDevice)
                {
                    return;
                }
            }
            originalCommand.ExecuteBatch(arguments);
        }


        /// <summary>
        /// On a blocking match the original Enabled value is not read; every other case returns it
        /// unchanged.
        /// </summary>
        public override bool GetEnabled(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                if (null != moduleDevice || null != subBusDevice || null != subBusSubDevice)
                {
                    return false;
                }
            }
            return originalCommand.Enabled;
        }

        /// <summary>
        /// Mirrors GetEnabled: a blocking match hides the command, and otherwise the original
        /// visibility for bContextMenu is returned.
        /// </summary>
        public override bool IsVisible(bool bContextMenu, _3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                if (null != moduleDevice || null != subBusDevice || null != subBusSubDevice)
                {
                    return false;
                }
            }
            return originalCommand.IsVisible(bContextMenu);
        }

        #endregion
    }
}
