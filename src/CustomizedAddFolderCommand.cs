/*
 * Customizes the add-folder command by suppressing it when exactly one node is selected in the
 * primary project and ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice accepts it, whatever
 * devices the helper reports. Unlike the device commands, it implements ICustomizedStandardCommand
 * directly instead of deriving from AbstractCustomizedDeviceCommand, so its members are not
 * virtual. On a match, CreateBatchArguments returns an empty array, ExecuteBatch does nothing, and
 * GetEnabled and IsVisible both return false. Every other selection goes to the original command,
 * as do all name, icon, description, category and UI-lifecycle queries. No state is kept between
 * calls.
 */
using System;
using System.Drawing;

using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Core.Objects;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Identifies this customization; the wrapped add-folder command is named separately by
    /// OriginalCommandGuid.
    /// </summary>
    [TypeGuid("{107A407B-7355-4D6B-8848-81C555172F49}")]
    
    public class CustomizedAddFolderCommand : ICustomizedStandardCommand
    {
        #region ICustomizedStandardCommand Members

        public Guid OriginalCommandGuid
        {
            get
            {
                return Constants.GUID_ADDFOLDERCOMMAND;
            }
        }

        public void AddedToUI(ICommand originalCommand)
        {
            originalCommand.AddedToUI();
        }

        /// <summary>
        /// A matched selection yields an empty argument array. Otherwise the context-menu-aware
        /// IStandardCommand2 overload is preferred, with the parameterless call as fallback.
        /// </summary>
        public string[] CreateBatchArguments(bool bInvokedByContextMenu, IStandardCommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            // Each condition short-circuits, so SelectedSVNodes[0] is read only when the selection
            // holds exactly one node. The out devices are not used.
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                return new string[0];
            }
            IStandardCommand2 command2 = originalCommand as IStandardCommand2;
            if (null != command2)
            {
                return command2.CreateBatchArguments(bInvokedByContextMenu);
            }
            return originalCommand.CreateBatchArguments();
        }

        /// <summary>
        /// On a match the empty branch drops the call along with whatever arguments were passed.
        /// Otherwise the original runs with them unchanged.
        /// </summary>
        public void ExecuteBatch(string[] arguments, ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
            }
            else
            {
                originalCommand.ExecuteBatch(arguments);
            }
        }

        public string[] GetBatchCommand(ICommand originalCommand)
        {
            return originalCommand.BatchCommand;
        }

        public Guid GetCategory(ICommand originalCommand)
        {
            return originalCommand.Category;
        }

        public string GetDescription(ICommand originalCommand)
        {
            return originalCommand.Description;
        }

        /// <summary>
        /// Unlike the abstract base, this runs the helper even when the original command is
        /// disabled. A match returns false without reading the original Enabled value.
        /// </summary>
        public bool GetEnabled(ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                return false;
            }
            return originalCommand.Enabled;
        }

        public Icon GetLargeIcon(ICommand originalCommand)
        {
            return originalCommand.LargeIcon;
        }

        public string GetName(ICommand originalCommand)
        {
            return originalCommand.Name;
        }

        public Icon GetSmallIcon(ICommand originalCommand)
        {
            return originalCommand.SmallIcon;
        }

        public string GetToolTipText(ICommand originalCommand)
        {
            return originalCommand.ToolTipText;
        }

        /// <summary>
        /// Returns false on a match without consulting GetEnabled or the original visibility. Other
        /// selections report the original visibility for the given bContextMenu.
        /// </summary>
        public bool IsVisible(bool bContextMenu, ICommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                return false;
            }
            return originalCommand.IsVisible(bContextMenu);
        }

        public void RemovedFromUI(ICommand originalCommand)
        {
            originalCommand.RemovedFromUI();
        }

        #endregion
    }
}
