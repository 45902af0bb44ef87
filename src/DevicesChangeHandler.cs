/*
 * Tracks device-tree edits, compiles and build commands in the primary project and applies extra
 * rules to devices that belong to a Device Manager system bus. The engine, object manager, device
 * manager, language model and command manager events are hooked once in
 * OnAllSystemInstancesAvailable. Each object handler first drops events from projects other than
 * the primary one, then classifies the object as a system bus device, module, sub-bus or sub-bus
 * sub-device, and passes the result to a DeviceManagerHelper method or cancels the operation.
 * Paste, drag-drop and remove interceptions store state that the add and remove handlers read
 * later; the end of each undo compound action clears it. One WebView2 wrapper is cached per
 * project and system bus device under a "handle guid" key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Device;
using _3S.CoDeSys.Core.LanguageModel;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Registers the class under the given system interface name and type GUID, so the component
    /// framework creates the instance and calls OnAllSystemInstancesAvailable on it.
    /// </summary>
    [_3S.CoDeSys.Core.Components.SystemInterface("Galvitec.DeviceManager.IDevicesChangeHandler"), _3S.CoDeSys.Core.Components.TypeGuid("{C922E438-B21E-4A57-87E4-969A1DC82F56}")]
    public class DevicesChangeHandler : ISystemInstanceRequiresInitialization
    {
        /// <summary>
        /// False unless the showDeviceManagerWebView2Menu command-line switch was present when
        /// OnAllSystemInstancesAvailable ran; the backing field is not set anywhere else in this
        /// class.
        /// </summary>
        public bool ShowDeviceManagerWebView2Menu { get => _showDeviceManagerWebView2Menu; }

        /// <summary>
        /// False unless the measureTimeIoLinkChanged command-line switch was present at
        /// initialization; like the menu flag, it is read only once.
        /// </summary>
        public bool MeasureTimeIoLinkChanged { get => _measureTimeIoLinkChanged; }

        private bool _showDeviceManagerWebView2Menu = false;
        private bool _measureTimeIoLinkChanged = false;

        /// <summary>
        /// Objects from the most recent paste interception. The adding handlers pass this list to
        /// DeviceManagerHelper, and OnAfterEndCompoundAction2 sets it back to null, so it only
        /// holds a value while one paste is in progress.
        /// </summary>
        private ArrayList _pastingObjects;
        /// <summary>
        /// Nodes from the most recent removing interception. They are passed to the sub-bus
        /// removing helpers and cleared when the compound action ends.
        /// </summary>
        private ArrayList _removingObjects;

        /// <summary>
        /// True between the undo manager's BeforeBeginCompoundAction and AfterEndCompoundAction2
        /// events for the primary project. The drag-drop and paste flags below are also reset when
        /// that action ends.
        /// </summary>
        public bool InCompoundAction { get; set; }

        public bool InDragDropCompoundAction { get; set; }

        /// <summary>
        /// None of the system-bus drag-drop or paste flags, nor InPasteCompoundAction, is set to
        /// true in this class. They are only reset to false at the end of a compound action, so
        /// other code is expected to set them.
        /// </summary>
        public bool InDragDropSystemBusCompoundAction { get; set; }

        public bool InPasteCompoundAction { get; set; }

        public bool InPasteSystemBusCompoundAction { get; set; }

        /// <summary>
        /// Set to true in OnDeviceUpdating and back to false in OnDeviceUpdated, and only when the
        /// updated device is a system bus device.
        /// </summary>
        public bool InUpdateSystemBusDevice { get; set; }

        /// <summary>
        /// Reset to an empty string, and DropTargetGuid to Guid.Empty, at the end of every compound
        /// action. DropTargetGuid is set by the drag-drop interception.
        /// </summary>
        public string PasteBeforeDeviceName { get; set; }

        public System.Guid DropTargetGuid { get; set; }

        /// <summary>
        /// Replaced with a new empty dictionary each time OnAllSystemInstancesAvailable runs.
        /// Nothing in this class adds entries to it.
        /// </summary>
        public LDictionary<Guid, Tuple<string, string, uint, Guid, Guid>> DeviceManagerDataOnDeviceUpdating { get; set; }

        /// <summary>
        /// Entries whose text starts with a system bus device GUID followed by a space make the
        /// compile and build handlers wait. The list is recreated empty whenever a non-null primary
        /// project becomes active, and it stays null until then.
        /// </summary>
        public LList<string> InModuleHandleDeviceManagerProjectModified { get; set; }

        /// <summary>
        /// Exactly one of these three flags is set to true when its active-application command
        /// starts, and it goes back to false when that same command finishes.
        /// </summary>
        public bool BuildCommandExecuting { get; set; }

        public bool RebuildCommandExecuting { get; set; }

        public bool GenerateCodeCommandExecuting { get; set; }

        public bool InCompile { get; set; }

        /// <summary>
        /// Called on Systeminstance available.
        /// </summary>
        public void OnAllSystemInstancesAvailable()
        {
            // Subscribing to the primary-project switch is what later attaches the compound-action
            // handlers to each project's undo manager.
            APEnvironment.Engine.Projects.PrimaryProjectSwitched += OnPrimaryProjectSwitched;

            APEnvironment.ObjectMgr.ProjectLoadFinished += OnProjectLoadFinished;

            APEnvironment.ObjectMgr.ObjectAdding += OnObjectAdding;
            APEnvironment.ObjectMgr.ObjectAdded += OnObjectAdded;

            APEnvironment.ObjectMgr.ObjectMoved += OnObjectMoved;

            // The SV node interceptions exist only on object managers that implement
            // ISVInterceptionProvider4. Without them, paste renaming does not happen and
            // _pastingObjects and _removingObjects stay null.
            if (APEnvironment.ObjectMgr is ISVInterceptionProvider4 isvPI4)
            {
                isvPI4.SVNodesDragDropInterception += OnSVNodesDragDropInterception;
                isvPI4.SVNodesPastingInterception += OnSVNodesPastingInterception;
                isvPI4.SVNodesRemovingInterception += OnSVNodesRemovingInterception;
            }

            // Both the cancellable ObjectRemoving and the ObjectRemoving2 event are used. The
            // first enforces the online check and the second passes sub-bus removals on to the
            // helpers.
            APEnvironment.ObjectMgr.ObjectRemoving += OnObjectRemoving;

            APEnvironment.ObjectMgr.ObjectRemoving2 += OnObjectRemoving2;

            APEnvironment.ObjectMgr.ObjectRemoved += OnObjectRemoved;

            APEnvironment.ObjectMgr.ObjectRenaming += OnObjectRenaming;
            APEnvironment.ObjectMgr.ObjectRenamed += OnObjectRenamed;

            APEnvironment.DeviceMgr.DeviceUpdating += OnDeviceUpdating;
            APEnvironment.DeviceMgr.DeviceUpdated += OnDeviceUpdated;

            APEnvironment.LanguageModelMgr.BeforeCompile += OnBeforeCompile;
            APEnvironment.LanguageModelMgr.AfterCompile += OnAfterCompile;

            APEnvironment.Engine.CommandManager.CommandExecuting += OnCommandExecuting;
            APEnvironment.Engine.CommandManager.CommandExecuted += OnCommandExecuted;

            // Must run before any device update handler could read the dictionary, which is why it
            // sits in the initialization method.
            DeviceManagerDataOnDeviceUpdating = new LDictionary<Guid, Tuple<string, string, uint, Guid, Guid>>();

            _showDeviceManagerWebView2Menu = APEnvironment.Engine.CommandLineManager.HasSwitch("showDeviceManagerWebView2Menu");
            _measureTimeIoLinkChanged = APEnvironment.Engine.CommandLineManager.HasSwitch("measureTimeIoLinkChanged");
        }

        /// <summary>
        /// Moves the compound-action subscriptions from the old primary project's undo manager to
        /// the new one and releases WebView2 wrappers that are no longer needed.
        /// </summary>
        private void OnPrimaryProjectSwitched(_3S.CoDeSys.Core.IProject oldProject, _3S.CoDeSys.Core.IProject newProject)
        {
            if (oldProject != null)
            {
                try
                {
                    // If the undo manager is not an IUndoManager4, the `as` gives null and the
                    // resulting exception is swallowed by the empty catch. The handlers are then
                    // simply not detached or attached.
                    IUndoManager4 oldPrimaryProjectUndoMgr = APEnvironment.ObjectMgr.GetUndoManager(oldProject.Handle) as IUndoManager4;
                    oldPrimaryProjectUndoMgr.BeforeBeginCompoundAction -= OnBeforeBeginCompoundAction;
                    oldPrimaryProjectUndoMgr.AfterEndCompoundAction2 -= OnAfterEndCompoundAction2;
                }
                catch
                {
                }
            }
            if (newProject != null)
            {
                // Replacing the list on each switch drops any pending entries that belong to the
                // previous project.
                InModuleHandleDeviceManagerProjectModified = new LList<string>();
                try
                {
                    IUndoManager4 newPrimaryProjectUndoMgr = APEnvironment.ObjectMgr.GetUndoManager(newProject.Handle) as IUndoManager4;
                    newPrimaryProjectUndoMgr.BeforeBeginCompoundAction += OnBeforeBeginCompoundAction;
                    newPrimaryProjectUndoMgr.AfterEndCompoundAction2 += OnAfterEndCompoundAction2;
                }
                catch
                {
                }
            }

            // With no project open, every cached browser is disposed and its temporary files are
            // deleted before the cache is emptied.
            if (newProject == null)
            {
                foreach (DeviceManagerWebView2Wrapper webView2Wrapper in _webBrowsers.Values)
                {
                    webView2Wrapper.WebBrowser.Dispose();
                    webView2Wrapper.DeleteTemporaryFiles();
                }
                _webBrowsers.Clear();
            }
            else if (oldProject != null)
            {
                // Keys have the form "handle guid", so the prefix "handle " selects only the old
                // project's wrappers. For example, the prefix "1 " does not match a key beginning
                // "12 ", because the second character differs.
                foreach (var entry in _webBrowsers.Where(x => x.Key.StartsWith(string.Format("{0} ", oldProject.Handle))).ToList())
                {
                    entry.Value.WebBrowser.Dispose();
                    entry.Value.DeleteTemporaryFiles();
                    _webBrowsers.Remove(entry.Key);
                }
                _webBrowsers.Clear();
            }
        }

        /// <summary>
        /// Cache keyed by "projectHandle systemBusGuid". Entries are added only by GetWebView2 and
        /// removed by DeleteWebView2 or a project switch.
        /// </summary>
        private readonly LDictionary<string, DeviceManagerWebView2Wrapper> _webBrowsers = new LDictionary<string, DeviceManagerWebView2Wrapper>();

        /// <summary>
        /// After the primary project loads, a WebView2 wrapper is created ahead of time for every
        /// system bus device, so the browser is already loading before it is first used.
        /// </summary>
        private void OnProjectLoadFinished(object sender, ProjectLoadFinishedEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            foreach (Guid objGuid in APEnvironment.ObjectMgr.GetAllObjects(e.ProjectHandle))
            {
                IMetaObjectStub moStub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, objGuid);
                // The cheap type check on the stub is done first, so only device objects go
                // through the system bus classification.
                if (typeof(IDeviceObject).IsAssignableFrom(moStub.ObjectType))
                {
                    if (ObjectsHelper.IsDeviceManagerSystemBusDevice(e.ProjectHandle, objGuid, out IDeviceObject systemBusDevice))
                    {
                        GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
                    }
                }
            }
        }

        /// <summary>
        /// Runs before an object is inserted. It can cancel the insertion, and otherwise it hands
        /// the new object to the helper that matches its place in the system bus tree.
        /// </summary>
        private void OnObjectAdding(object sender, ObjectAddingEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            ObjectAddingEventArgs2 objAddingEventArgs2 = e as ObjectAddingEventArgs2;

            // A folder pasted under a system bus device or one of its sub-devices is cancelled
            // without a message, so folders never get into that subtree through a paste.
            if (e.Object is IFolderObject && objAddingEventArgs2 != null && objAddingEventArgs2.PastedObject != null &&
                objAddingEventArgs2.PastedObject.ParentSVNodeGuid != Guid.Empty &&
                ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(
                e.ProjectHandle, objAddingEventArgs2.PastedObject.ParentSVNodeGuid,
                out _, out _, out _, out _)
                )
            {
                objAddingEventArgs2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
                return;
            }

            // Classification uses the new object and its intended parent GUID, because the object
            // has no GUID of its own in the project yet. Non-Device-Manager objects leave here
            // without changes.
            if (!ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(
                e.Object, e.ProjectHandle, e.ParentObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
                )
            {
                return;
            }

            IMetaObjectStub parentStub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ParentObjectGuid);
            // Adding below a parent that is in use online is refused with a visible error, not
            // silently.
            if (APEnvironment.OnlineUIServices.IsUsedOnline(parentStub))
            {
                e.Cancel(new System.InvalidOperationException(Properties.Resources.CannotAddOnlineObject));
                return;
            }

            // The out values are checked in a fixed order: module, sub-bus, sub-bus sub-device,
            // and otherwise the system bus device itself. For a module, the moduleDevice branch is
            // taken whatever the other values hold. objAddingEventArgs2 may be null when the event
            // args are not the extended type.
            if (moduleDevice != null)
            {
                DeviceManagerHelper.HandleModuleDeviceAdding(systemBusDevice, moduleDevice, objAddingEventArgs2, _pastingObjects);
            }
            else if (subBusDevice != null)
            {
                DeviceManagerHelper.HandleSubBusDeviceAdding(systemBusDevice, subBusDevice, objAddingEventArgs2, _pastingObjects);
            }
            else if (subBusSubDevice != null)
            {
                DeviceManagerHelper.HandleSubBusSubDeviceAdding(systemBusDevice, subBusSubDevice, objAddingEventArgs2, _pastingObjects);
            }
            else
            {
                DeviceManagerHelper.HandleSystemBusDeviceAdding(systemBusDevice, objAddingEventArgs2, _pastingObjects);
            }
        }

        /// <summary>
        /// Post-add handling only covers modules and the system bus device itself. Added sub-bus
        /// objects and their sub-devices get no follow-up here.
        /// </summary>
        private void OnObjectAdded(object sender, ObjectEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            if (!ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(e.ProjectHandle, e.ObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
                )
            {
                return;
            }

            ObjectAddedEventArgs2 objAddedEventArgs2 = e as ObjectAddedEventArgs2;

            if (moduleDevice != null)
            {
                // A module that comes back through undo is restored by its own helper. Any other
                // added module is treated as a drop or paste and gets the pending paste list.
                if (APEnvironment.ObjectMgr.GetUndoManager(e.ProjectHandle).InUndo)
                {
                    DeviceManagerHelper.HandleModuleDeviceAddedByUndo(systemBusDevice, moduleDevice, objAddedEventArgs2);
                }
                else
                {
                    DeviceManagerHelper.HandleModuleDeviceDropped(systemBusDevice, moduleDevice, objAddedEventArgs2, _pastingObjects);
                }
            }
            else if (subBusDevice == null && subBusSubDevice == null)
            {
                DeviceManagerHelper.HandleSystemBusDeviceAdded(systemBusDevice, objAddedEventArgs2);
            }
        }

        /// <summary>
        /// Only moves of modules that happen during undo are passed on. Interactive moves and moves
        /// of other Device Manager objects are ignored here.
        /// </summary>
        private void OnObjectMoved(object sender, ObjectMovedEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            if (!ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(e.ProjectHandle, e.ObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
                )
            {
                return;
            }

            if (moduleDevice != null)
            {
                if (APEnvironment.ObjectMgr.GetUndoManager(e.ProjectHandle).InUndo)
                {
                    DeviceManagerHelper.HandleModuleDeviceMoved(systemBusDevice, moduleDevice, e);
                }
            }
        }

        /// <summary>
        /// Blocks removal of any Device Manager sub-device that is in use online. The error message
        /// names the object by its full name.
        /// </summary>
        private void OnObjectRemoving(object sender, ObjectCancelEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            // The four out values are not used here. Only whether the object is a Device Manager
            // sub-device matters.
            if (!ObjectsHelper.IsDeviceManagerSubDevice(e.ProjectHandle, e.ObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
                )
            {
                return;
            }
            IMetaObjectStub childStub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);
            if (APEnvironment.OnlineUIServices.IsUsedOnline(childStub))
            {
                e.Cancel(new System.InvalidOperationException(string.Format(Properties.Resources.CannotRemoveOnlineObject,
                    APEnvironment.ObjectMgr.GetFullName(childStub.ProjectHandle, childStub.ObjectGuid)))
                    );
            }
        }

        /// <summary>
        /// Passes only sub-bus and sub-bus sub-device removals to the helpers. Module removals are
        /// handled after the fact in OnObjectRemoved.
        /// </summary>
        private void OnObjectRemoving2(object sender, ObjectRemovingEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            if (!ObjectsHelper.IsDeviceManagerSubDevice(e.ProjectHandle, e.ObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
                )
            {
                return;
            }

            // Neither sub-bus value is set, which means a module is being removed, so nothing
            // happens at this stage.
            if (subBusDevice == null && subBusSubDevice == null)
            {
                return;
            }

            if (subBusDevice != null)
            {
                DeviceManagerHelper.HandleSubBusDeviceRemoving(systemBusDevice, e, _removingObjects);
            }
            else
            {
                DeviceManagerHelper.HandleSubBusSubDeviceRemoving(systemBusDevice, subBusSubDevice, e, _removingObjects);
            }
        }

        /// <summary>
        /// Runs after removal, when the object can no longer be looked up, so classification uses
        /// the removed object together with its former parent GUID.
        /// </summary>
        private void OnObjectRemoved(object sender, ObjectRemovedEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.MetaObject.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            // If the parent was removed too, for example when a whole subtree is deleted, there is
            // no tree left to classify against, so the event is skipped.
            if (!APEnvironment.ObjectMgr.ExistsObject(e.MetaObject.ProjectHandle, e.MetaObject.ParentObjectGuid))
            {
                return;
            }

            if (!ObjectsHelper.IsDeviceManagerSystemBusOrSubDevice(e.MetaObject.Object, e.MetaObject.ProjectHandle, e.MetaObject.ParentObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
                )
            {
                return;
            }

            if (moduleDevice != null)
            {
                DeviceManagerHelper.HandleModuleDeviceRemoved(systemBusDevice, moduleDevice);
            }

            else if (subBusDevice == null && subBusSubDevice == null)
            {
                DeviceManagerHelper.HandleSystemBusDeviceRemoved(systemBusDevice);
            }
        }

        /// <summary>
        /// Checks a rename of a Device Manager sub-device. Online objects may never be renamed.
        /// Modules may be renamed freely. Any other sub-device may be renamed only while its system
        /// bus wrapper is updating the device tree.
        /// </summary>
        private void OnObjectRenaming(object sender, ObjectRenamingEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }
            if (!ObjectsHelper.IsDeviceManagerSubDevice(e.ProjectHandle, e.ObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice))
            {
                return;
            }

            IMetaObjectStub childStub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);
            if (APEnvironment.OnlineUIServices.IsUsedOnline(childStub))
            {
                e.Cancel(new System.InvalidOperationException(string.Format(Properties.Resources.CannotRenameOnlineObject,
                    APEnvironment.ObjectMgr.GetFullName(childStub.ProjectHandle, childStub.ObjectGuid)))
                    );
                return;
            }

            // Modules may be renamed freely once the online check passes.
            if (moduleDevice != null)
            {
                return;
            }

            // Renames that the wrapper makes itself while InUpdateDevicesInDeviceTree is true are
            // let through. A rename started by the user is cancelled silently. Calling GetWebView2
            // here creates the wrapper if it does not exist yet.
            if (!APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle,
                systemBusDevice.MetaObject.ObjectGuid).InUpdateDevicesInDeviceTree)
            {
                e.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
            }
        }

        /// <summary>
        /// Tells the module helper about a completed module rename and passes the previous name so
        /// it can be matched with the old entry.
        /// </summary>
        private void OnObjectRenamed(object sender, ObjectRenamedEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || e.ProjectHandle != APEnvironment.Engine.Projects.PrimaryProject.Handle)
            {
                return;
            }

            if (!ObjectsHelper.IsDeviceManagerSubDevice(e.ProjectHandle, e.ObjectGuid,
                out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice))
            {
                return;
            }

            // Only module renames are passed on.
            if (moduleDevice == null)
            {
                return;
            }

            DeviceManagerHelper.HandleModuleDeviceRenamed(systemBusDevice, moduleDevice, e.OldName);
        }

        /// <summary>
        /// Marks the start of a drag-drop and stores the target node. Both values last until the
        /// compound action ends.
        /// </summary>
        private void OnSVNodesDragDropInterception(object sender, SVNodesDragDropEventArgs e)
        {
            InDragDropCompoundAction = true;
            DropTargetGuid = e.DestinationGuid;
        }

        /// <summary>
        /// Gives every pasted Device Manager module a project-unique name before it is inserted,
        /// then stores the paste list for the adding handlers.
        /// </summary>
        private void OnSVNodesPastingInterception(object sender, SVNodesPastingEventArgs e)
        {
            // First pass: collect the distinct names of all pasted modules, so that the generated
            // names avoid clashing with names inside the same paste batch as well as with existing
            // objects.
            LList<string> allObjectNames = new LList<string>();
            foreach (IPastedObject pastedObject in e.ObjectsToPaste)
            {
                if (ObjectsHelper.IsDeviceManagerModuleDevice(pastedObject.Object, out _))
                {
                    if (!allObjectNames.Contains(pastedObject.Name))
                    {
                        allObjectNames.Add(pastedObject.Name);
                    }
                }
            }
            foreach (IPastedObject pastedObject in e.ObjectsToPaste)
            {
                if (ObjectsHelper.IsDeviceManagerModuleDevice(pastedObject.Object, out IDeviceObject moduleDevice))
                {
                    if (pastedObject is IPastedObject2 pastedObject2)
                    {
                        string name;
                        string id;
                        // Only modules whose pasted name differs from the name stored in their
                        // module data are renamed. A module that already carries its stored name
                        // keeps it.
                        if (ModuleDataHelper.GetIdAndName(moduleDevice, out id, out name) && pastedObject.Name != name)
                        {
                            // The default instance name from the device description replaces the
                            // stored name as the base for the new name when it is present and not
                            // blank. Otherwise the stored name is used.
                            string newObjectNameWithoutSuffix = name;
                            IDeviceIdentification deviceIdentification = APEnvironment.DeviceRepository.CreateDeviceIdentification(
                                moduleDevice.DeviceIdentification.Type,
                                moduleDevice.DeviceIdentification.Id,
                                moduleDevice.DeviceIdentification.Version);

                            IDeviceDescription deviceDescription = APEnvironment.DeviceRepository.GetDevice(deviceIdentification);
                            if (deviceDescription != null)
                            {
                                IDeviceInfo2 deviceInfo12 = deviceDescription.DeviceInfo as IDeviceInfo2;
                                if (deviceInfo12 != null && !string.IsNullOrWhiteSpace(deviceInfo12.DefaultInstanceName))
                                {
                                    newObjectNameWithoutSuffix = deviceInfo12.DefaultInstanceName;
                                }
                            }

                            IMetaObjectStub parentStub = ObjectsHelper.GetHostStub(APEnvironment.Engine.Projects.PrimaryProject.Handle, pastedObject.ParentSVNodeGuid);
                            // The parent is resolved to its host stub under the primary project,
                            // and the unique name is built against that parent and the running
                            // name list.
                            string uniqueName = ObjectsHelper.CreateUniqueIdentifier(parentStub.ProjectHandle, name, newObjectNameWithoutSuffix, System.Guid.Empty, parentStub, allObjectNames);
                            if (pastedObject2.Name != uniqueName)
                            {
                                // Each new name goes into the list, so if two pasted modules would
                                // get the same name, the second one gets a different unique name.
                                pastedObject2.ChangeName(uniqueName);
                                allObjectNames.Add(uniqueName);
                            }
                        }
                    }
                }
            }

            // The adding handlers that fire next for this paste receive the same list, renames
            // included.
            _pastingObjects = e.ObjectsToPaste;
        }

        private void OnSVNodesRemovingInterception(object sender, SVNodesRemovingEventArgs e)
        {
            _removingObjects = e.SVNodesToDelete;
        }

        /// <summary>
        /// Only updates of system bus devices are handled before the update. The flag set here is
        /// cleared in OnDeviceUpdated.
        /// </summary>
        private void OnDeviceUpdating(object sender, DeviceCancelEventArgs e)
        {
            if (ObjectsHelper.IsDeviceManagerSystemBusDevice(e.ProjectHandle, e.ObjectGuid, out IDeviceObject systemBusDevice))
            {
                InUpdateSystemBusDevice = true;
                DeviceManagerHelper.HandleSystemBusDeviceUpdating(systemBusDevice);
            }
        }

        private void OnDeviceUpdated(object sender, DeviceEventArgs e)
        {
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(e.ProjectHandle, e.ObjectGuid);
            // An object with no parent is a top-level device. It is passed on only when its device
            // identification ID changes, and the direct cast assumes the args are
            // DeviceEventArgs2.
            if (mo.ParentObjectGuid == Guid.Empty)  // plc
            {
                DeviceEventArgs2 deviceEventArgs2 = (DeviceEventArgs2)e;
                if (deviceEventArgs2.DeviceIdentification.Id == deviceEventArgs2.DeviceIdentificationOld.Id)
                {
                    return;
                }
                DeviceManagerHelper.HandlePlcDeviceUpdated((IDeviceObject)mo.Object);
            }
            else if (ObjectsHelper.IsDeviceManagerSystemBusDevice(e.ProjectHandle, e.ObjectGuid, out IDeviceObject systemBusDevice))
            {
                InUpdateSystemBusDevice = false;
                DeviceManagerHelper.HandleSystemBusDeviceUpdated(systemBusDevice);
            }
        }

        private void OnBeforeBeginCompoundAction(object sender, EventArgs e)
        {
            InCompoundAction = true;
        }

        /// <summary>
        /// Ending a compound action resets all transient operation state, so no drag, paste or
        /// remove context carries over into the next action.
        /// </summary>
        private void OnAfterEndCompoundAction2(object sender, EventArgs e)
        {
            InCompoundAction = false;
            InDragDropCompoundAction = false;
            InDragDropSystemBusCompoundAction = false;
            InPasteSystemBusCompoundAction = false;
            InPasteCompoundAction = false;
            PasteBeforeDeviceName = string.Empty;
            DropTargetGuid = Guid.Empty;

            _pastingObjects = null;
            _removingObjects = null;

            // Project updates that were deferred during the compound action are run once here, for
            // each wrapper that still has one pending.
            foreach (DeviceManagerWebView2Wrapper webView2 in _webBrowsers.Values)
            {
                if (webView2.UpdateProjectInSystemBusDevicePending)
                {
                    webView2.UpdateProjectInSystemBusDevice(false, true);
                }
            }
        }

        /// <summary>
        /// Before an application-specific compile, waits for pending Device Manager project changes
        /// for that application's system bus device. A global compile, which has an empty
        /// application GUID, is not delayed.
        /// </summary>
        private void OnBeforeCompile(object sender, CompileEventArgs e)
        {
            if (e.ApplicationGuid == Guid.Empty) // for global compile
            {
                return;
            }

            IMetaObjectStub parentStub = ObjectsHelper.GetHostStub(APEnvironment.Engine.Projects.PrimaryProject.Handle, e.ApplicationGuid);
            IDeviceObject systemBusDevice = ObjectsHelper.GetChildSystemBusDevice(parentStub.ProjectHandle, parentStub.ObjectGuid);
            if (systemBusDevice == null)
            {
                return;
            }

            TimeSpan timeout = new TimeSpan(0, 0, 5);
            var now = DateTime.Now;

            // Polls every 100 ms while any entry for this device is present and pumps the message
            // loop so those changes can finish. After about 5 seconds the wait stops and the
            // compile goes ahead anyway, so at most around 50 polls are made.
            while (InModuleHandleDeviceManagerProjectModified.FindAll(x => x.StartsWith(string.Format("{0} ", systemBusDevice.MetaObject.ObjectGuid))).Count > 0)
            {
                if (DateTime.Now - now > timeout)
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
                Application.DoEvents();
            }

            // InCompile is set only after the wait. OnAfterCompile clears it.
            InCompile = true;
        }

        private void OnAfterCompile(object sender, CompileEventArgs e)
        {
            InCompile = false;
        }

        /// <summary>
        /// Handles only the build, rebuild and generate-code commands for the active application,
        /// and only when a primary project is open.
        /// </summary>
        private void OnCommandExecuting(object sender, CommandExecutingEventArgs e)
        {

            if (e.CommandGuid != Constants.GUID_BUILDACTIVEAPPCOMMAND && e.CommandGuid != Constants.GUID_REBUILDACTIVEAPPCOMMAND && e.CommandGuid != Constants.GUID_GENERATECODEACTIVEAPPCOMMAND)
            {
                return;
            }

            if (APEnvironment.Engine.Projects.PrimaryProject == null)
            {
                return;
            }

            IMetaObjectStub parentStub = ObjectsHelper.GetHostStub(APEnvironment.Engine.Projects.PrimaryProject.Handle, APEnvironment.Engine.Projects.PrimaryProject.ActiveApplication);
            IDeviceObject systemBusDevice = ObjectsHelper.GetChildSystemBusDevice(parentStub.ProjectHandle, parentStub.ObjectGuid);
            if (systemBusDevice == null)
            {
                return;
            }

            TimeSpan timeout = new TimeSpan(0, 0, 5);
            var now = DateTime.Now;

            // Same bounded wait as before a compile: checks every 100 ms for entries beginning
            // with the system bus GUID and a space, and gives up after roughly 5 seconds.
            while (InModuleHandleDeviceManagerProjectModified.FindAll(x => x.StartsWith(string.Format("{0} ", systemBusDevice.MetaObject.ObjectGuid))).Count > 0)
            {
                if (DateTime.Now - now > timeout)
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
            }

            // The flags are assigned only after the wait, and just one of the three ends up true.
            BuildCommandExecuting = e.CommandGuid == Constants.GUID_BUILDACTIVEAPPCOMMAND;
            RebuildCommandExecuting = e.CommandGuid == Constants.GUID_REBUILDACTIVEAPPCOMMAND;
            GenerateCodeCommandExecuting = e.CommandGuid == Constants.GUID_GENERATECODEACTIVEAPPCOMMAND;

        }

        /// <summary>
        /// Each command clears only its own flag, so the flags of the other commands are left as
        /// they are.
        /// </summary>
        private void OnCommandExecuted(object sender, CommandExecutedEventArgs e)
        {
            if (e.CommandGuid == Constants.GUID_BUILDACTIVEAPPCOMMAND)
            {
                BuildCommandExecuting = false;
                return;
            }

            if (e.CommandGuid == Constants.GUID_REBUILDACTIVEAPPCOMMAND)
            {
                RebuildCommandExecuting = false;
                return;
            }

            if (e.CommandGuid == Constants.GUID_GENERATECODEACTIVEAPPCOMMAND)
            {
                GenerateCodeCommandExecuting = false;
            }
        }

        /// <summary>
        /// Gets or adds a DeviceManagerWebView2 for a specific project and a system bus device.
        /// </summary>
        public DeviceManagerWebView2Wrapper GetWebView2(int projectHandle, Guid systemBusDeviceGuid)
        {
            // Creates the wrapper on first request and returns the cached one after that. For
            // example, handle 3 gives a key that starts with "3 ", followed by the GUID.
            string key = string.Format("{0} {1}", projectHandle, systemBusDeviceGuid);
            if (_webBrowsers.ContainsKey(key))
            {
                return _webBrowsers[key];
            }

            DeviceManagerWebView2Wrapper webView2Wrapper = new DeviceManagerWebView2Wrapper(projectHandle, systemBusDeviceGuid);
            _webBrowsers.Add(key, webView2Wrapper);

            // The reload is started but not awaited, so the wrapper is returned before any
            // asynchronous loading finishes.
            webView2Wrapper.ReloadBrowserAsync();

            return webView2Wrapper;
        }

        /// <summary>
        /// Disposes the browser and deletes its temporary files before the entry is removed. It
        /// does nothing if no wrapper exists for the key.
        /// </summary>
        public void DeleteWebView2(int projectHandle, Guid systemBusDeviceGuid)
        {
            string key = string.Format("{0} {1}", projectHandle, systemBusDeviceGuid);
            if (_webBrowsers.ContainsKey(key))
            {
                DeviceManagerWebView2Wrapper webBrowser = _webBrowsers[key];
                webBrowser.WebBrowser.Dispose();
                webBrowser.DeleteTemporaryFiles();
                _webBrowsers.Remove(key);
            }
        }

    }
}
