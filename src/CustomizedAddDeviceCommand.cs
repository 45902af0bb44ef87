/*
 * Customizes the add-device command for a single selected node that
 * ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice accepts. The command stays active only when
 * the helper reports no module, sub-bus or sub-bus sub-device. In that case it is visible and
 * enabled and produces an empty argument array. Executing with that empty array opens an editor on
 * the system bus device instead of adding a device. If any of the other three devices is reported,
 * the command is hidden and disabled, while argument creation and execution fall through to the
 * original. Any other selection is handled entirely by the original command.
 */
using System;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// This TypeGuid identifies the customization itself and is distinct from the wrapped command's
    /// GUID returned by OriginalCommandGuid.
    /// </summary>
    [TypeGuid("{C4C05D41-5A9D-4C16-870A-0668C9475DAE}")]
    public class CustomizedAddDeviceCommand : AbstractCustomizedDeviceCommand
    {
        #region ICustomizedStandardCommand Members

        public override Guid OriginalCommandGuid
        {
            get
            {
                return Constants.GUID_ADDDEVICECOMMAND;
            }
        }

        /// <summary>
        /// ExecuteBatch later recognizes the empty array returned here and opens the editor. A
        /// match that reports a deeper device skips the inner return and builds the original
        /// command's arguments.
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
                if (null == moduleDevice && null == subBusDevice && null == subBusSubDevice)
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

        public override void ExecuteBatch(string[] arguments, _3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            // Requires a non-null, zero-length argument array. Non-empty arguments, such as ones
            // built by the original command, go to the original even on a matched selection.
            if (null != arguments && 0 == arguments.Length && 
                null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                if (null == moduleDevice && null == subBusDevice && null == subBusSubDevice)
                {
                    // Fetches the stub for the system bus device's meta object using its project
                    // handle and object guid. It then opens an editor view for that stub and
                    // returns without running the original command.
                    IMetaObjectStub systemBusStub = APEnvironment.ObjectMgr.GetMetaObjectStub(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
                    APEnvironment.Engine.Frame.OpenEditorView(systemBusStub, Guid.Empty, null);
                    return;
                }
            }
            originalCommand.ExecuteBatch(arguments);
        }

        public override bool GetEnabled(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject && 
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                // On a match the result ignores the original Enabled state. It is true only if all
                // three deeper devices are null.
                return ((null == moduleDevice) && (null == subBusDevice) && (null == subBusSubDevice));
            }
            return originalCommand.Enabled;
        }

        public override bool IsVisible(bool bContextMenu, _3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                // Same rule as GetEnabled, again without consulting the original visibility or the
                // bContextMenu flag.
                return ((null == moduleDevice) && (null == subBusDevice) && (null == subBusSubDevice));
            }
            return originalCommand.IsVisible(bContextMenu);
        }

        #endregion
    }
}
