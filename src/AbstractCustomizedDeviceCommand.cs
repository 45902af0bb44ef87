/*
 * Wraps a standard IDE command and suppresses it when the primary project has exactly one selected
 * tree node that ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice accepts. In that state
 * CreateBatchArguments yields an empty array, ExecuteBatch does nothing, and GetEnabled reports
 * false. IsVisible consults GetEnabled, so it hides the command as well. Any other selection falls
 * through to the original command, as do the name, icon, description, category and UI-lifecycle
 * members. No state is kept, so each call re-reads the current selection. Subclasses name the
 * wrapped command through OriginalCommandGuid and may override the virtual members to narrow the
 * suppression.
 */
using System;
using System.ComponentModel;
using _3S.CoDeSys.Core;
using System.Drawing;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.MessageStorage;
using _3S.CoDeSys.Core.Commands;
using System.ComponentModel.Design;

namespace Galvitec.DeviceManager
{
    public abstract class AbstractCustomizedDeviceCommand : ICustomizedStandardCommand
    {
        #region ICustomizedStandardCommand Members

        /// <summary>
        /// GUID of the standard command being customized; each subclass returns one of the
        /// Constants values.
        /// </summary>
        public abstract Guid OriginalCommandGuid { get; }

        public void AddedToUI(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            originalCommand.AddedToUI();
        }

        /// <summary>
        /// Returns an empty argument array on a matched selection. Otherwise it uses the
        /// IStandardCommand2 overload, which also receives the context-menu flag. It falls back to
        /// the parameterless call when the command lacks that interface.
        /// </summary>
        public virtual string[] CreateBatchArguments(bool bInvokedByContextMenu, _3S.CoDeSys.Core.Commands.IStandardCommand originalCommand)
        {
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            // The null checks and the Length == 1 test short-circuit before SelectedSVNodes[0] is
            // read. With no project, no selection or a multi-node selection, the helper is never
            // reached. The four out devices are not used here.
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
        /// On a matched selection the empty branch makes this a no-op, whatever arguments were
        /// passed. Any other selection runs the original command with the same arguments.
        /// </summary>
        public virtual void ExecuteBatch(string[] arguments, _3S.CoDeSys.Core.Commands.ICommand originalCommand)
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

        public string[] GetBatchCommand(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            return originalCommand.BatchCommand;
        }

        public Guid GetCategory(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            return originalCommand.Category;
        }

        public string GetDescription(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            return originalCommand.Description;
        }

        public virtual bool GetEnabled(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            // Starts from the original state and can only turn true into false. When the command
            // is already disabled, the leading result test short-circuits and the helper is not
            // called.
            bool result = originalCommand.Enabled;
            IDeviceObject systemBusDevice, moduleDevice, subBusDevice, subBusSubDevice;
            if (result && null != APEnvironment.Engine.Projects.PrimaryProject &&
                null != APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes &&
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1 &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ProjectHandle,
                APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].ObjectGuid, out systemBusDevice, out moduleDevice, out subBusDevice, out subBusSubDevice))
            {
                result = false;
            }
            return result;
        }

        public Icon GetLargeIcon(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            return originalCommand.LargeIcon;
        }

        public string GetName(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            return originalCommand.Name;
        }

        public Icon GetSmallIcon(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            return originalCommand.SmallIcon;
        }

        public string GetToolTipText(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            return originalCommand.ToolTipText;
        }

        /// <summary>
        /// The command is shown only if the original is visible and GetEnabled returns true. For
        /// example, a visible, enabled command with one matched node selected ends up hidden.
        /// GetEnabled is virtual, so a subclass that overrides it without overriding IsVisible also
        /// changes visibility.
        /// </summary>
        public virtual bool IsVisible(bool bContextMenu, _3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            bool result = originalCommand.IsVisible(bContextMenu);
            if (result)
            {
                result = GetEnabled(originalCommand);
            }
            return result;
        }

        public void RemovedFromUI(_3S.CoDeSys.Core.Commands.ICommand originalCommand)
        {
            originalCommand.RemovedFromUI();
        }

        #endregion
    }
}
