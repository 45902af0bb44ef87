/*
 * Customizes the insert-device command for a single selected node that
 * ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice accepts. If the helper also reports a module,
 * sub-bus or sub-bus sub-device, the command is disabled and hidden, yields an empty argument
 * array and does nothing when executed. If the accepted node reports none of those three, or the
 * selection does not match, every member defers to the original command. This is the opposite
 * split from the add-device customization, which is active only in the system-bus-only case. The
 * helper is called again on each query, so the result follows the current selection.
 */
using System;

using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Core;

namespace Galvitec.DeviceManager
{
    [TypeGuid("{E9B7C194-0E0C-4101-8164-A5909D991906}")]
    public class CustomizedInsertDeviceCommand : AbstractCustomizedDeviceCommand
    {
        #region ICustomizedStandardCommand Members

        public override Guid OriginalCommandGuid
        {
            get
            {
                return Constants.GUID_INSERTDEVICECOMMAND;
            }
        }

        /// <summary>
        /// On a system-bus-only match, control falls out of the inner if and the original command's
        /// arguments are built as for an unmatched selection.
        /// </summary>
        public override string[] CreateBatchArguments(bool bInvokedByContextMenu, _3S.CoDeSys.Core.Commands.IStandardCommand originalCommand)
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
                    return new string[0];
                }
            }
            // The IStandardCommand2 overload receives the context-menu flag; commands without that
            // interface get the parameterless call.
            IStandardCommand2 command2 = originalCommand as IStandardCommand2;
            if (null != command2)
            {
                return command2.CreateBatchArguments(bInvokedByContextMenu);
            }
            return originalCommand.CreateBatchArguments();
        }

        /// <summary>
        /// No argument check is made here, so even a non-empty argument array is dropped when a
        /// deeper device is reported.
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
        /// A blocking match returns false regardless of the original state. Otherwise the original
        /// Enabled value is returned, including for a system-bus-only match.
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
        /// Same blocking rule as GetEnabled. For example, a selected node reported with a module
        /// device hides the command. A node reported with none of the three deeper devices shows it
        /// if the original is visible.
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
