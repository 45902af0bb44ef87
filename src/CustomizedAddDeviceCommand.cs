using System;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Add device stays available on the system bus node itself, where it opens the bus editor, and
    /// is blocked on every sub-device below it.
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
        /// The out parameters here are, in order, projectBus, deviceObject, box and terminal.
        /// </summary>
        public override string[] CreateBatchArguments(bool bInvokedByContextMenu, _3S.CoDeSys.Core.Commands.IStandardCommand originalCommand)
        {
            IDeviceObject projectBus, deviceObject, box, terminal;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle, 
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out projectBus, out deviceObject, out box, out terminal))
            {
                // Only the bus node itself, with all three sub-device outputs null, gets empty
                // arguments; sub-devices fall through to the original arguments.
                if (null == deviceObject && null == box && null == terminal)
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
            IDeviceObject projectBus, deviceObject, box, terminal;
            // The redirect needs an empty, non-null array, matching what CreateBatchArguments
            // returns for the bus node. Null or non-empty arguments, such as those from a script,
            // go to the original command.
            if (null != arguments && 0 == arguments.Length && 
                null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out projectBus, out deviceObject, out box, out terminal))
            {
                if (null == deviceObject && null == box && null == terminal)
                {
                    // Opens the bus object found by the lookup, not the selected node, so the bus
                    // editor comes up instead of the add dialog.
                    IMetaObjectStub projectBusStub = APEnvironment.ObjectMgr.GetMetaObjectStub(projectBus.MetaObject.ProjectHandle, projectBus.MetaObject.ObjectGuid);
                    APEnvironment.Engine.Frame.OpenEditorView(projectBusStub, Guid.Empty, null);
                    return;
                }
            }
            originalCommand.ExecuteBatch(arguments);
        }

        /// <summary>
        /// The same four outputs as above under other names: bus1 is the bus and the rest are the
        /// sub-device levels.
        /// </summary>
        public override bool GetEnabled(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject bus1, bus2, stacker, connector;
            if (null != APEnvironment.Engine.Projects.PrimaryProject && 
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out bus1, out bus2, out stacker, out connector))
            {
                // On the bus node all three are null, so it is enabled; on any sub-device it is
                // disabled, and the original's state is not consulted.
                return ((null == bus2) && (null == stacker) && (null == connector));
            }
            return originalCommand.Enabled;
        }

        public override bool IsVisible(bool bContextMenu, _3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            IDeviceObject bus1, bus2, stacker, connector;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out bus1, out bus2, out stacker, out connector))
            {
                // Shown only on the bus node itself and hidden on its sub-devices.
                return ((null == bus2) && (null == stacker) && (null == connector));
            }
            return originalCommand.IsVisible(bContextMenu);
        }

        #endregion
    }
}
