/*
 * Keeps a system bus device's task configuration view in step with edits to tasks in the primary
 * project, and checks the sync program setup before compiling. Startup wiring hooks object add,
 * remove and modify events, SV node interceptions and the pre-compile event; undo manager compound
 * action events are attached per primary project. Each object event finds the system bus device
 * below the host and either refreshes it at once through TasksHelper.UpdateTaskConfiguration or,
 * inside a compound action or drag-drop, queues its GUID for one refresh when the action ends.
 */
using System.Collections;
using System.Linq;
using _3S.CoDeSys;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.LanguageModel;
using _3S.CoDeSys.Core.Messages;
using _3S.CoDeSys.Utilities;
using _3S.CoDeSys.TaskConfig;
using _3S.CoDeSys.DeviceObject;
using Galvitec.DeviceManager.Properties;

namespace Galvitec.DeviceManager
{
    [TypeGuid("{3B01F764-20F6-450C-BEE8-C43A106107C4}")]
    [SystemInterface("Galvitec.DeviceManager.ITaskConfigChangeHandler")]
    public class TaskConfigChangeHandler : ISystemInstanceRequiresInitialization
    {
        private readonly LList<System.Tuple<System.Guid, System.Guid>> _pastingTaskObjects = new LList<System.Tuple<System.Guid, System.Guid>>();
        /// <summary>
        /// System bus device GUIDs whose refresh is deferred until the compound action ends.
        /// Duplicates are kept out, so each device is refreshed once.
        /// </summary>
        private readonly LList<System.Guid> _taskConfigsToUpdate = new LList<System.Guid>();

        private bool _supportTaskSynchronization;
        /// <summary>
        /// Set by the compound action start or by drag-drop interception. Both flags are cleared
        /// together when the compound action ends, and while either is set, object events only
        /// queue refreshes.
        /// </summary>
        private bool _inCompoundAction;
        private bool _inDragDropCompoundAction;
        /// <summary>
        /// Objects in the current paste, captured by the paste interception and checked in
        /// OnObjectAdding. The field is reset to null after the compound action.
        /// </summary>
        private ArrayList _pastingObjects;
        private ArrayList _removingObjects;

        public bool SupportTaskSynchronization { get => _supportTaskSynchronization; }

        public bool IgnoreTaskChanged { get; set; }

        public bool TaskConfigSortedByName { get => false; }

        /// <summary>
        /// Wires the object, interception and compile handlers. The undo manager hooks are attached
        /// only later, in OnPrimaryProjectSwitched.
        /// </summary>
        public void OnAllSystemInstancesAvailable()
        {
            APEnvironment.Engine.Projects.PrimaryProjectSwitched += OnPrimaryProjectSwitched;

            APEnvironment.ObjectMgr.ObjectAdding += OnObjectAdding;
            APEnvironment.ObjectMgr.ObjectAdded += OnObjectAdded;
            APEnvironment.ObjectMgr.ObjectRemoved += OnObjectRemoved;
            APEnvironment.ObjectMgr.ObjectModified += OnObjectModified;
            // The SV node interception events exist only on ISVInterceptionProvider4. Without it,
            // the paste list stays null and drag-drop never sets its flag.
            if (APEnvironment.ObjectMgr is ISVInterceptionProvider4 svInterceptionProvider)
            {
                svInterceptionProvider.SVNodesDragDropInterception += OnSVNodesDragDropInterception;
                svInterceptionProvider.SVNodesPastingInterception += OnSVNodesPastingInterception;
                svInterceptionProvider.SVNodesRemovingInterception += OnSVNodesRemovingInterception;
            }

            APEnvironment.LanguageModelMgr.BeforeCompile += OnBeforeCompile;

            // Read once; TasksHelper.SupportsTaskSyncronization returns this flag for the rest of
            // the session.
            _supportTaskSynchronization = APEnvironment.Engine.CommandLineManager.HasSwitch("supportTaskSynchronization");
        }

        /// <summary>
        /// Moves the compound action subscriptions from the old project's undo manager to the new
        /// one, so the deferral flags follow only the primary project.
        /// </summary>
        private void OnPrimaryProjectSwitched(IProject oldProject, IProject newProject)
        {
            if (oldProject != null)
            {
                // Any exception is ignored, so the project switch is never interrupted. This
                // includes the one raised when the undo manager is not an IUndoManager4 and the
                // cast yields null.
                try
                {
                    var undoManager = APEnvironment.ObjectMgr.GetUndoManager(oldProject.Handle) as IUndoManager4;
                    undoManager.BeforeBeginCompoundAction -= OnBeforeBeginCompoundAction;
                    undoManager.AfterEndCompoundAction2 -= OnAfterEndCompoundAction2;
                }
                catch
                {
                }
            }
            if (newProject != null)
            {
                try
                {
                    var undoManager = APEnvironment.ObjectMgr.GetUndoManager(newProject.Handle) as IUndoManager4;
                    undoManager.BeforeBeginCompoundAction += OnBeforeBeginCompoundAction;
                    undoManager.AfterEndCompoundAction2 += OnAfterEndCompoundAction2;
                }
                catch { }
            }
        }

        private void OnObjectAdding(object sender, ObjectAddingEventArgs e)
        {
            // Events from projects other than the primary one are ignored; every object handler
            // starts with this guard.
            if (APEnvironment.Engine.Projects.PrimaryProject == null ||
                e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            // Only an added task or task POU call named IoDrvUR20Control.SYNC_PRG is examined.
            if (ObjectsHelper.IsTaskOrTaskPouCallObject(e.Object, out var task, out var taskPouCall) &&
                e.Name == "IoDrvUR20Control.SYNC_PRG")
            {
                var evt2 = e as ObjectAddingEventArgs2;
                if (taskPouCall != null && evt2.PastedObject != null)
                {
                    // A pasted sync program call whose new parent node differs from the node it
                    // was copied from is cancelled.
                    if (evt2.PastedObject.ParentSVNodeGuid != evt2.PastedObject.OldParentSVNodeGuid)
                    {
                        evt2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
                        return;
                    }
                }
                // The addition is also cancelled when any object in the current paste batch has
                // the same parent node as the object being added.
                if (_pastingObjects != null && System.Array.Find(_pastingObjects.ToArray(), match => (match as IPastedObject).ParentSVNodeGuid == e.ParentObjectGuid) != null)
                {
                    evt2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
                }
            }
        }

        private void OnObjectAdded(object sender, ObjectEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null ||
                e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            if (!ObjectsHelper.IsTaskConfigOrTaskObject(e.ProjectHandle, e.ObjectGuid, out var taskConfig, out var task))
            {
                return;
            }

            // The refresh target is the system bus device below the host of the added object. No
            // device, or synchronization switched off, means nothing to do.
            IMetaObjectStub hostStub = ObjectsHelper.GetHostStub(e.ProjectHandle, e.ObjectGuid);
            var systemBusDevice = ObjectsHelper.GetChildSystemBusDevice(hostStub.ProjectHandle, hostStub.ObjectGuid);
            if (systemBusDevice == null || !TasksHelper.SupportsTaskSyncronization(systemBusDevice))
            {
                return;
            }

            // Inside a compound action or drag-drop, the device GUID is only queued. For example,
            // pasting three tasks under one host leads to a single refresh in
            // OnAfterEndCompoundAction2.
            if (_inCompoundAction || _inDragDropCompoundAction)
            {
                if (!_taskConfigsToUpdate.Contains(systemBusDevice.MetaObject.ObjectGuid))
                {
                    _taskConfigsToUpdate.Add(systemBusDevice.MetaObject.ObjectGuid);
                }
                return;
            }

            TasksHelper.UpdateTaskConfiguration(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
        }

        private void OnObjectRemoved(object sender, ObjectRemovedEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null ||
                e.MetaObject.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            if (!ObjectsHelper.IsTaskConfigOrTaskObject(e.MetaObject, out var taskConfig, out var task))
            {
                return;
            }

            // The host is resolved from the removed object's parent GUID; the rest follows
            // OnObjectAdded.
            IMetaObjectStub hostStub = ObjectsHelper.GetHostStub(e.MetaObject.ProjectHandle, e.MetaObject.ParentObjectGuid);
            var systemBusDevice = ObjectsHelper.GetChildSystemBusDevice(hostStub.ProjectHandle, hostStub.ObjectGuid);
            if (systemBusDevice == null || !TasksHelper.SupportsTaskSyncronization(systemBusDevice))
            {
                return;
            }

            if (_inCompoundAction || _inDragDropCompoundAction)
            {
                if (!_taskConfigsToUpdate.Contains(systemBusDevice.MetaObject.ObjectGuid))
                {
                    _taskConfigsToUpdate.Add(systemBusDevice.MetaObject.ObjectGuid);
                }
                return;
            }

            TasksHelper.UpdateTaskConfiguration(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
        }

        private void OnObjectModified(object sender, ObjectModifiedEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null ||
                e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            IMetaObjectStub hostStub = ObjectsHelper.GetHostStub(e.ProjectHandle, e.ObjectGuid);

            // The change passes only when the modified object is the host itself or a task
            // configuration or task object.
            if (hostStub.ObjectGuid != e.ObjectGuid &&
                !ObjectsHelper.IsTaskConfigOrTaskObject(e.ProjectHandle, e.ObjectGuid, out var taskConfig, out var task))
            {
                return;
            }

            // Checked after the object test, so it only suppresses refreshes that would otherwise
            // happen; adds and removes are not affected.
            if (IgnoreTaskChanged)
            {
                return;
            }

            var systemBusDevice = ObjectsHelper.GetChildSystemBusDevice(hostStub.ProjectHandle, hostStub.ObjectGuid);
            if (systemBusDevice == null || !TasksHelper.SupportsTaskSyncronization(systemBusDevice))
            {
                return;
            }

            if (_inCompoundAction || _inDragDropCompoundAction)
            {
                if (!_taskConfigsToUpdate.Contains(systemBusDevice.MetaObject.ObjectGuid))
                {
                    _taskConfigsToUpdate.Add(systemBusDevice.MetaObject.ObjectGuid);
                }
                return;
            }

            TasksHelper.UpdateTaskConfiguration(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
        }

        /// <summary>
        /// Drag-drop sets its own flag and starts a fresh queue. The flag is cleared only in
        /// OnAfterEndCompoundAction2.
        /// </summary>
        private void OnSVNodesDragDropInterception(object sender, SVNodesDragDropEventArgs e)
        {
            _inDragDropCompoundAction = true;

            _pastingTaskObjects.Clear();
            _taskConfigsToUpdate.Clear();
        }

        private void OnSVNodesPastingInterception(object sender, SVNodesPastingEventArgs e)
        {
            _pastingObjects = e.ObjectsToPaste;
        }

        private void OnSVNodesRemovingInterception(object sender, SVNodesRemovingEventArgs e)
        {
            _removingObjects = e.SVNodesToDelete;
        }

        /// <summary>
        /// From here on, object events only queue system bus GUIDs.
        /// </summary>
        private void OnBeforeBeginCompoundAction(object sender, System.EventArgs e)
        {
            _inCompoundAction = true;
            _taskConfigsToUpdate.Clear();
        }

        /// <summary>
        /// Ends deferral, refreshes each queued system bus in the primary project, then resets the
        /// paste, removal and queue state for the next action.
        /// </summary>
        private void OnAfterEndCompoundAction2(object sender, System.EventArgs e)
        {
            _inCompoundAction = false;
            _inDragDropCompoundAction = false;

            foreach (var systemBusGuid in _taskConfigsToUpdate)
            {
                TasksHelper.UpdateTaskConfiguration(APEnvironment.Engine.Projects.PrimaryProject.Handle, systemBusGuid);
            }

            _pastingObjects = null;
            _pastingTaskObjects.Clear();
            _removingObjects = null;
            _taskConfigsToUpdate.Clear();
        }

        /// <summary>
        /// An empty application GUID skips the check. Otherwise the system bus below the
        /// application's host is examined.
        /// </summary>
        private void OnBeforeCompile(object sender, CompileEventArgs e)
        {
            if (e.ApplicationGuid == System.Guid.Empty)
                return;

            int projectHandle = APEnvironment.Engine.Projects.PrimaryProject.Handle;
            IMetaObjectStub hostStub = ObjectsHelper.GetHostStub(projectHandle, e.ApplicationGuid);
            var systemBusDevice = ObjectsHelper.GetChildSystemBusDevice(hostStub.ProjectHandle, hostStub.ObjectGuid);
            if (systemBusDevice == null || !TasksHelper.SupportsTaskSyncronization(systemBusDevice))
            {
                return;
            }

            // Gathers every task that calls the sync program and reads the configured sync task
            // GUID from the system bus data; the other out values are discarded.
            var tasksWithSyncPrg = TasksHelper.GetTasksWithSystemBusSyncPrg(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
            SystemBusDataHelper.GetProject(systemBusDevice, out string _, out string _, out uint _, out System.Guid _, out System.Guid syncTaskGuid);
            // Reports an error when a sync task is configured and any of these holds: the sync
            // program is not that task's first call (absent gives -1, which also counts), more
            // than one entry calls it, or the configured task is not among them. For example, if
            // task A calls it at index 0 and task B also calls it, there are two entries and the
            // error is added.
            if (syncTaskGuid != System.Guid.Empty &&
                (TasksHelper.GetSyncPrgIndex(projectHandle, syncTaskGuid) != 0 ||
                tasksWithSyncPrg.Length > 1 || System.Array.Find(tasksWithSyncPrg, x => x.Item1 == syncTaskGuid) == null))
            {
                ((BeforeCompileEventArgs)e).AddMessage(new DeviceManagerMessage(
                     string.Format(Resources.ErrorSyncTaskPouCall, "IoDrvUR20Control.SYNC_PRG", Resources.SystemBusDetailsConnectorEditorPageName, systemBusDevice.MetaObject.Name),
                     Severity.Error));
            }
        }
    }
}
