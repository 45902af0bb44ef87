/*
 * Keeps a CODESYS project's device tree and the system bus device's stored data in step with a
 * DeviceManager project shown in a WebView2 browser. It does this by running DeviceManagerProvider
 * scripts and unpacking their promise results. When the browser reports a change, the device setup
 * is read and the modules under the system bus are reconciled inside one undoable compound action,
 * in this order: removals, recursive additions, reordering, renames, id/name updates and IO
 * channel updates. If anything changed, the browser's project (and configuration, where supported)
 * is read back and stored in the system bus device, or the store is marked pending while a
 * compound action runs. Boolean fields guard against re-entry, and the remove, add, move and
 * rename edits are handed to the primary thread.
 */
using _3S.CoDeSys.Core.Device;
using _3S.CoDeSys.Core.Messages;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Bound to one project handle and one system bus object. The fields _webBrowser,
    /// _projectHandle, _systemBusGuid, _syncTaskGuid, _taskConfigCrc, _ioAppGuid and the flags not
    /// declared here are inherited from AbstractWebView2Wrapper.
    /// </summary>
    public class DeviceManagerWebView2Wrapper : AbstractWebView2Wrapper
    {
        /// <summary>
        /// Only forwards the project handle and system bus guid to the base class; every method
        /// here acts on that pair.
        /// </summary>
        public DeviceManagerWebView2Wrapper(int projectHandle, Guid systemBusGuid) : base(projectHandle, systemBusGuid)
        {
        }

        ///////////////////////////////////////////////////////////////////////////
        // Properties
        ///////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The error object for the handling of DeviceManager project errors
        /// </summary>
        protected override IDeviceManagerErrorPage ErrorPage => EditorsHelper.GetDeviceManagerErrorPage(_projectHandle, _systemBusGuid);

        /// <summary>
        /// Set when a store of the browser project into the system bus device was deferred because
        /// a compound action was running. It is cleared at the start of
        /// UpdateProjectInSystemBusDevice, so a caller can poll it and run that update once the
        /// compound action ends.
        /// </summary>
        public bool UpdateProjectInSystemBusDevicePending => _updateProjectInSystemBusDevicePending;

        /// <summary>
        /// True only while UpdateDevicesInDeviceTree is editing the tree, so handlers of tree
        /// changes can tell edits made by this synchronisation apart from user edits.
        /// </summary>
        public bool InUpdateDevicesInDeviceTree => _inUpdateDevicesInDeviceTree;

        ///////////////////////////////////////////////////////////////////////////
        // Overrides
        ///////////////////////////////////////////////////////////////////////////

        protected override string GetDeviceIdForShow() => String.Empty;

        /// <summary>
        /// Fixed device name reported for this wrapper; unlike module wrappers it does not depend
        /// on a selected device.
        /// </summary>
        protected override string GetDeviceName() => "System_Bus";

        /// <summary>
        /// The current project was modified in the DeviceManager - synchronize the project data with the device tree
        /// </summary>
        public override async Task HandleDeviceManagerProjectModified()
        {
            // Nothing is read from the browser until the DeviceManager project has loaded there.
            if (!_deviceManagerProjectLoaded)
            {
                return;
            }

            try
            {
                // The flag covers only the script round trip; it is cleared as soon as a result is
                // parsed, before the tree is touched.
                _inHandleDeviceManagerProjectModified = true;

                string scriptLog = string.Empty;
                // The console log line is prepended only when ShowDeviceManagerWebView2Menu is
                // set; the script otherwise behaves the same.
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    scriptLog = "console.log('CODESYS: Handle project modified');";
                }

                string scriptGetDeviceSetup = scriptLog + "DeviceManagerProvider.getDeviceSetup().then();";
                // ExecuteScriptAsync returns the script result as JSON. Here that is the promise
                // created by then(), serialised with a __zone_symbol__value member that
                // GetDeviceSetup unpacks into a CdsDeviceSetup.
                string scriptResult = await _webBrowser.ExecuteScriptAsync(scriptGetDeviceSetup);
                // An empty result or the literal text "null" means the browser gave no setup; the
                // method then ends without changing the tree.
                if (!String.IsNullOrWhiteSpace(scriptResult) && scriptResult != "null")
                {
                    CdsDeviceSetup deviceSetup = GetDeviceSetup(scriptResult);
                    _inHandleDeviceManagerProjectModified = false;

                    if (deviceSetup != null)
                    {
                        // Synchronize the project data with the device tree
                        //
                        await UpdateDevicesInDeviceTree(deviceSetup);
                    }
                }
            }
            catch
            {
                // Exceptions from the script or the parsing are swallowed; the flag is cleared
                // here so it does not stay set after a failure.
                _inHandleDeviceManagerProjectModified = false;
            }
        }

        public override async Task HandleControllerSet()
        {
            // A controller change stores only the project text: no task configuration data and no
            // editor update.
            await UpdateProjectInSystemBusDevice(false, false);
        }

        public override async Task HandleTaskConfigurationSet(uint taskConfigCrc, Guid guidIoApp)
        {
            // Only the stored task configuration CRC and IoApp guid are used; the other outputs
            // are discarded.
            SystemBusDataHelper.GetProject(_projectHandle, _systemBusGuid, out _, out _, out uint storedTaskConfigCrc, out Guid storedGuidIoApp, out _);

            // A stored CRC of 0 means nothing has been stored yet, so no comparison is made. The
            // sync task is refreshed only when the CRC is unchanged but the IoApp differs.
            // Example: stored CRC 0x1234 and incoming 0x1234 with a new IoApp guid calls
            // UpdateSyncTask; incoming 0x5678 skips straight to the store.
            if (storedTaskConfigCrc != 0)
            {
                if (taskConfigCrc == storedTaskConfigCrc)
                {
                    if (guidIoApp != storedGuidIoApp)
                    {
                        // IoApp changed
                        //
                        await UpdateSyncTask();
                    }
                }
            }

            // Always runs, with updateTaskConfig true, so the fields _taskConfigCrc, _ioAppGuid
            // and _syncTaskGuid are written along with the project.
            await UpdateProjectInSystemBusDevice(true, false);
        }

        public override async Task UpdateProjectInSystemBusDevice(bool updateTaskConfig, bool includeEditors)
        {
            // The pending flag is cleared before the re-entry check, so even a call that returns
            // at once counts as serving a deferred request.
            _updateProjectInSystemBusDevicePending = false;
            // Re-entry guard: while an earlier call is waiting on the browser, a second call does
            // nothing.
            if (_inUpdateProjectInSystemBusDevice)
            {
                return;
            }

            // Only the wrapper of the current primary project may write project data.
            if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
            {
                return;
            }

            try
            {
                _inUpdateProjectInSystemBusDevice = true;

                // CODESYS Device Application - updating of project in device that has a bus segment below
                //
                string projectAsJson = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getProject().then();");

                // As with other script calls, an empty result or "null" means no project, and
                // nothing is stored.
                if (!String.IsNullOrWhiteSpace(projectAsJson) && projectAsJson != "null")
                {
                    // The serialised promise is unpacked; its __zone_symbol__value holds the
                    // DeviceManager project as a JSON string.
                    JsonPromiseObjectStringReturn jsonPromiseObjectStringReturn = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(projectAsJson);
                    string project = jsonPromiseObjectStringReturn.__zone_symbol__value;

                    if (!String.IsNullOrWhiteSpace(project))
                    {
                        string config = string.Empty;

                        // The configuration is fetched only for system bus devices that support
                        // the new deploy data; otherwise config stays an empty string and is
                        // stored as such.
                        if (SystemBusDataHelper.SupportsNewDeployData(_projectHandle, _systemBusGuid))
                        {
                            string configAsJson = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getConfiguration().then();");
                            if (!String.IsNullOrWhiteSpace(configAsJson) && configAsJson != "null")
                            {
                                jsonPromiseObjectStringReturn = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(configAsJson);
                                config = jsonPromiseObjectStringReturn.__zone_symbol__value;
                            }
                        }

                        if (updateTaskConfig)
                        {
                            // With task configuration data, the current CRC, IoApp guid and sync
                            // task guid fields are stored together with project and configuration.
                            SystemBusDataHelper.UpdateProject(_projectHandle, _systemBusGuid, project, config, _taskConfigCrc, _ioAppGuid, _syncTaskGuid);
                        }
                        else
                        {
                            // Without task configuration data, a CRC of 0 and a null wrapper are
                            // passed.
                            SystemBusDataHelper.UpdateProject(_projectHandle, _systemBusGuid, project, config, 0, (AbstractWebView2Wrapper)null);
                        }

                        if (includeEditors)
                        {
                            // Also pushes the project text to the connector editor pages of this
                            // system bus, with an empty guid and null for the last argument.
                            EditorsHelper.UpdateProjectInConnectorEditorPages(_projectHandle, _systemBusGuid, Guid.Empty, project, null);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The guard is released even after an exception; all exceptions from the script,
                // parsing or storing are swallowed above.
                _inUpdateProjectInSystemBusDevice = false;
            }
        }

        /// <summary>
        /// Stores only the browser's configuration. Unlike the project update, it also stores when
        /// the script gives no result, which writes an empty configuration.
        /// </summary>
        public async Task UpdateConfigurationInSystemBusDevice()
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
            {
                return;
            }

            try
            {
                string configAsJson = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getConfiguration().then();");

                string config = string.Empty;

                if (!String.IsNullOrWhiteSpace(configAsJson) && configAsJson != "null")
                {
                    JsonPromiseObjectStringReturn jsonPromiseObjectStringReturn = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(configAsJson);
                    config = jsonPromiseObjectStringReturn.__zone_symbol__value;
                }

                SystemBusDataHelper.UpdateConfiguration(_projectHandle, _systemBusGuid, config);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Synchronize the task assigned to the DeviceManager project
        /// </summary>
        private async Task UpdateSyncTask()
        {
            // Reads the current device setup from the browser and hands its TaskManagement value
            // to the Guid overload below; the returned guid is not used here.
            if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
            {
                return;
            }

            try
            {
                string scriptLog = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    scriptLog = "console.log('CODESYS: Get sync task');";
                }

                string scriptGetDeviceSetup = scriptLog + "DeviceManagerProvider.getDeviceSetup().then();";
                string scriptResult = await _webBrowser.ExecuteScriptAsync(scriptGetDeviceSetup);
                if (!String.IsNullOrWhiteSpace(scriptResult) && scriptResult != "null")
                {
                    CdsDeviceSetup deviceSetup = GetDeviceSetup(scriptResult);
                    if (deviceSetup != null)
                    {
                        UpdateSyncTask(deviceSetup.TaskManagement);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Synchronize the task assigned to the DeviceManager project
        /// </summary>
        public override Guid UpdateSyncTask(Guid syncTaskGuid)
        {
            // Keeps _syncTaskGuid and the task holding the system bus sync program in step.
            // Example: current A, new B removes the program from A and adds it to B, leaving
            // _syncTaskGuid B, or empty if adding fails. New Guid.Empty removes it from A and
            // clears the field. New A changes nothing. The method returns the resulting field.
            try
            {
                // We have to do this first - otherwise the ConfigurationChanged event will be fired for the task config which is later modified
                //
                APEnvironment.TaskConfigChangeHandler.IgnoreTaskChanged = true;

                // Task guid is not valid or task was removed
                //
                if (syncTaskGuid == Guid.Empty)
                {
                    // Removal uses the old _syncTaskGuid, which may itself be empty if no task was
                    // assigned.
                    TasksHelper.RemoveSystemBusSyncPrg(_projectHandle, _syncTaskGuid);
                    _syncTaskGuid = Guid.Empty;
                }
                else if (syncTaskGuid != _syncTaskGuid)
                {
                    // Remove the DevicesSynchronizationTask from the former sync task
                    //
                    TasksHelper.RemoveSystemBusSyncPrg(_projectHandle, _syncTaskGuid);

                    // The field is set to the new task only if adding succeeded; on failure no
                    // task holds the program.
                    if (TasksHelper.AddSystemBusSyncPrg(_projectHandle, syncTaskGuid))
                    {
                        _syncTaskGuid = syncTaskGuid;
                    }
                    else
                    {
                        _syncTaskGuid = Guid.Empty;
                    }
                }

                return _syncTaskGuid;
            }
            finally
            {
                // The ignore flag is reset even if a helper throws; such exceptions are not caught
                // here and reach the caller.
                APEnvironment.TaskConfigChangeHandler.IgnoreTaskChanged = false;
            }
        }

        /// <summary>
        /// Writes the stored DeviceManager data out as a project file, either to a boot project
        /// path or by download to the device. The method contains no await, so it completes
        /// synchronously on the calling thread.
        /// </summary>
        public async Task WriteProjectFile(string filePath)
        {
            try
            {
                // If no project is stored for the system bus, nothing is written and no message is
                // added.
                if (!SystemBusDataHelper.GetProject(_projectHandle, _systemBusGuid, out string project, out string config, out _, out _, out _))
                {
                    return;
                }

                string jsonString;
                // Devices with the new deploy data get the stored configuration; older ones get
                // the stored project text.
                if (SystemBusDataHelper.SupportsNewDeployData(_projectHandle, _systemBusGuid))
                {
                    jsonString = config;
                }
                else
                {
                    jsonString = project;
                }

                byte[] projectFileData = ProjectFileHelper.GetProjectFileData(jsonString);
                // A non-blank path writes an offline boot project file; a null or blank path
                // downloads the data to the device instead.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // Bootproject
                    //
                    ProjectFileHelper.CreateProjectFileOfflineBootProject(filePath, projectFileData);
                }
                else
                {
                    // The target is the host device of the system bus, and the file is always
                    // named wmdevicemanager.prj.
                    ProjectFileHelper.DownloadProjectFileToDevice(ObjectsHelper.GetHostStub(_projectHandle, _systemBusGuid).ObjectGuid, "wmdevicemanager.prj", projectFileData);
                }
            }
            catch (Exception ex)
            {
                // A file that could not be written or downloaded is reported in the message view,
                // linked to the system bus.
                APEnvironment.MessageStorage.AddMessage(DeviceManagerMessageCategory.Instance, new DeviceManagerMessage(ex.Message, Severity.Error, _projectHandle, _systemBusGuid));
            }
        }

        /// <summary>
        /// Update the id and name of a module device with the id and name of the corresponding module in the DeviceManager project
        /// </summary>
        public async Task UpdateIdAndNameAndSetupEntryInModuleDevice(Guid moduleGuid, string name)
        {
            try
            {
                // The name is quoted as a single-quoted JS string by JsonConvert.ToString, so a
                // name such as Module_1 gives DeviceManagerProvider.getDevice('Module_1').then();.
                string scriptResult = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getDevice(" + JsonConvert.ToString(name, '\'') + ").then();");
                if (!String.IsNullOrWhiteSpace(scriptResult) && scriptResult != "null")
                {
                    // jsonString is not valid because it contains an alias for the module but we actually don't care
                    int indexValue = scriptResult.IndexOf("__zone_symbol__value");
                    // Finds the first double quote after the key name, which is the quote that
                    // closes the key, so the substring starts at the key's closing quote, the
                    // colon and the quoted value.
                    int indexValueContent = scriptResult.IndexOf('"', indexValue);
                    string valueContent = scriptResult.Substring(indexValueContent);

                    // Strips the key's closing quote, the colon and the value's opening quote.
                    // Example: the substring "":"{\"id\":\"a1\"}"}" becomes "{\"id\":\"a1\"}"}".
                    valueContent = valueContent.Trim().TrimStart(new char[] { '"' }).Trim().TrimStart(new char[] { ':' }).Trim().TrimStart(new char[] { '"' }).Trim();
                    // Strips the outer brace and the value's closing quote; each TrimEnd stops at
                    // the first other character, so the value's own closing brace stays.
                    // Continuing the example: "{\"id\":\"a1\"}".
                    valueContent = valueContent.TrimEnd(new char[] { '}' }).Trim().TrimEnd(new char[] { '"' }).Trim();
                    // Unescapes the quotes, giving the raw setup entry {"id":"a1"} that is stored
                    // for the module.
                    valueContent = valueContent.Replace("\\\"", "\"");
                    valueContent = valueContent.Replace('\'', '\'');

                    // The same result is also deserialised normally to read the module's id and
                    // name; any other members of the value are ignored.
                    JsonPromiseObjectStringReturn jsonPromiseObjectStringReturn = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(scriptResult);
                    var module = JsonConvert.DeserializeAnonymousType(jsonPromiseObjectStringReturn.__zone_symbol__value, new { id = string.Empty, name = string.Empty});
                    
                    // Defaults to updating, so a module with no stored data always gets the id,
                    // name and setup entry written.
                    bool update = true;
                    if (ModuleDataHelper.GetIdAndNameAndSetupEntry(_projectHandle, moduleGuid, out string moduleDeviceId, out string moduleDeviceName, out string moduleDeviceSetupEntry))
                    {
                        // Only an actual difference in id, name or setup entry causes a write,
                        // which avoids modifying the device object needlessly.
                        update = module.id != moduleDeviceId || name != moduleDeviceName || valueContent != moduleDeviceSetupEntry;
                    }

                    if (update)
                    {
                        ModuleDataHelper.UpdateIdAndNameAndSetupEntry(_projectHandle, moduleGuid, module.id, name, valueContent);
                    }

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Synchronize the project data with the device tree
        /// </summary>
        private async Task UpdateDevicesInDeviceTree(CdsDeviceSetup deviceSetup)
        {
            // The tree is only edited for the primary project.
            if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
            {
                return;
            }

            // Fetched before the try block so the finally block can close the compound action.
            IUndoManager undoMgr = APEnvironment.ObjectMgr.GetUndoManager(_projectHandle);

            try
            {
                _inUpdateDevicesInDeviceTree = true;

                // All edits of every pass below form a single undo step.
                undoMgr.BeginCompoundAction("DeviceManager UpdateDevicesInDeviceTree");

                // The passes work on this separate list rather than on deviceSetup.ModuleDevices
                // itself.
                LList<CdsDeviceReference> devicesDeviceManagerProject = new LList<CdsDeviceReference>();
                devicesDeviceManagerProject.AddRange(deviceSetup.ModuleDevices);

                // Current child modules of the system bus, sorted by the helper; the passes
                // compare by index against the editor's order.
                LList<CdsDeviceObject> devicesCodesysProject = ModuleDataHelper.GetChildDevicesSorted(_projectHandle, _systemBusGuid);

                // Removal runs first and also drops removed entries from devicesCodesysProject.
                // The add pass does not put new modules into that list, so the move, rename,
                // update and IO channel passes work on modules that already existed.
                bool changedRemoveDevices = HandleDeviceManagerProjectModifiedRemoveDevices(devicesDeviceManagerProject, ref devicesCodesysProject);
                bool changedAddDevices = HandleDeviceManagerProjectModifiedAddDevices(_systemBusGuid, devicesDeviceManagerProject, devicesCodesysProject, ref _pastingDevices, ref _droppedDevices);
                bool changedMoveDevices = HandleDeviceManagerProjectModifiedMoveDevices(devicesDeviceManagerProject, ref devicesCodesysProject);
                bool changedRenameDevices = HandleDeviceManagerProjectModifiedRenameDevices(devicesDeviceManagerProject, devicesCodesysProject);
                bool changedUpdateDevices = HandleDeviceManagerProjectModifiedUpdateDevices(devicesDeviceManagerProject, devicesCodesysProject);
                bool changedUpdateIoChannels = HandleDeviceManagerProjectModifiedUpdateIoChannels(devicesDeviceManagerProject, devicesCodesysProject);

                // Any change leads to a store of project and editors; inside a running compound
                // action the store is only flagged as pending.
                if (changedRemoveDevices | changedAddDevices | changedMoveDevices | changedRenameDevices | changedUpdateDevices | changedUpdateIoChannels)
                {
                    if (!APEnvironment.DevicesChangeHandler.InCompoundAction)
                    {
                        await UpdateProjectInSystemBusDevice(false, true);
                    }
                    else
                    {
                        _updateProjectInSystemBusDevicePending = true;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Always closes the compound action and drops the paste and drop lists, so they
                // apply to this synchronisation only.
                undoMgr?.EndCompoundAction();

                _pastingDevices = null;
                _droppedDevices = null;
                _inUpdateDevicesInDeviceTree = false;
            }
        }

        /// <summary>
        /// Removes top-level modules of the tree that no longer match any editor module by id or by
        /// name. Walking backwards keeps RemoveAt(i) from shifting unvisited entries. Example: tree
        /// [A, B, C], editor [A, C]: C matches, B does not and is removed, leaving [A, C].
        /// </summary>
        private bool HandleDeviceManagerProjectModifiedRemoveDevices(LList<CdsDeviceReference> devicesDeviceManagerProject, ref LList<CdsDeviceObject> devicesCodesysProject)
        {
            bool changed = false;
            for (int i = devicesCodesysProject.Count - 1; i >= 0; i--)
            {
                // If the primary project changes mid-pass the loop stops and returns false, even
                // if earlier modules were removed.
                if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
                {
                    return false;
                }

                string idCodesysModule = devicesCodesysProject[i].Id;
                string nameCodesysModule = devicesCodesysProject[i].Name;

                CdsDeviceReference foundDevice = devicesDeviceManagerProject.Find(delegate (CdsDeviceReference deviceManagerDevice)
                {
                    return deviceManagerDevice.Guid == idCodesysModule || deviceManagerDevice.Name == nameCodesysModule;
                });

                if (foundDevice == null)
                {
                    // The removal runs on the primary thread; the local list is updated afterwards
                    // to match.
                    APEnvironment.Engine.InvokeInPrimaryThread(new RemoveDeviceDelegate(RemoveDevice), new object[] {
                        _projectHandle, devicesCodesysProject[i].ObjectGuid}, true);

                    devicesCodesysProject.RemoveAt(i);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Adds editor modules that match no tree module by id or name, at the editor's index i
        /// under parentDeviceGuid, and recurses into children. A new module's children are compared
        /// with an empty list, so all of them are added. An existing module's children are compared
        /// with its ChildDevices, so new children are found at any depth.
        /// </summary>
        private bool HandleDeviceManagerProjectModifiedAddDevices(Guid parentDeviceGuid, LList<CdsDeviceReference> devicesDeviceManagerProject, LList<CdsDeviceObject> devicesCodesysProject,
            ref LList<IDeviceObject> pastingDevices, ref LList<IDeviceObject> droppedDevices)
        {
            bool changed = false;

            for (int i = 0; i < devicesDeviceManagerProject.Count; i++)
            {
                if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
                {
                    return false;
                }

                string idDeviceManagerModule = devicesDeviceManagerProject[i].Guid;
                string nameDeviceManagerModule = devicesDeviceManagerProject[i].Name;

                CdsDeviceObject deviceCodesys = devicesCodesysProject.Find(delegate (CdsDeviceObject codesysDevice)
                {
                    return codesysDevice.Id == idDeviceManagerModule || codesysDevice.Name == nameDeviceManagerModule;
                });

                if (deviceCodesys == null)
                {
                    // Add device
                    //
                    IDeviceObject pastingObject = null;
                    // Every new module, at any level, takes the first pasted device left in the
                    // list, so the pasted devices are used in the order they were pasted.
                    if (pastingDevices != null && pastingDevices.Count > 0)
                    {
                        pastingObject = pastingDevices[0];
                        // The entry is removed even when it does not match, so the next new module
                        // takes the entry after it.
                        pastingDevices.RemoveAt(0);
                        // A pasted device is reused only when its identification id, type
                        // (compared as a string) and version all equal the editor module's.
                        bool pastingObjectUpd = pastingObject.DeviceIdentification.Id == devicesDeviceManagerProject[i].DeviceIdentificationId &&
                            pastingObject.DeviceIdentification.Type.ToString() == devicesDeviceManagerProject[i].DeviceIdentificationType &&
                            pastingObject.DeviceIdentification.Version == devicesDeviceManagerProject[i].DeviceIdentificationVersion;

                        if (!pastingObjectUpd)
                        {
                            pastingObject = null;
                        }
                    }

                    // While a dropped-device list is set, new modules are not added here and do
                    // not count as a change.
                    if (droppedDevices == null)
                    {
                        // Generated here so the same guid is passed to AddDevice and used as the
                        // parent of the module's children in the recursive call.
                        Guid deviceGuid = Guid.NewGuid();

                        APEnvironment.Engine.InvokeInPrimaryThread(new AddDeviceDelegate(AddDevice), new object[] {
                            _projectHandle, parentDeviceGuid, devicesDeviceManagerProject[i], pastingObject, deviceGuid, i }, true);

                        LList<CdsDeviceObject> childDevicesCodesysProject = new LList<CdsDeviceObject>();
                        if (devicesDeviceManagerProject[i].Children != null && devicesDeviceManagerProject[i].Children.Count > 0)
                        {
                            // The recursion's result is not needed, since this module already
                            // counts as a change.
                            HandleDeviceManagerProjectModifiedAddDevices(deviceGuid, devicesDeviceManagerProject[i].Children, childDevicesCodesysProject, ref pastingDevices, ref droppedDevices);
                        }
                        changed = true;
                    }
                }
                else
                {
                    // Device already exists
                    //
                    // Check if child device was added
                    //
                    if (devicesDeviceManagerProject[i].Children != null && devicesDeviceManagerProject[i].Children.Count > 0)
                    {
                        // Changes found at any depth below an existing module are merged into the
                        // result.
                        changed |= HandleDeviceManagerProjectModifiedAddDevices(deviceCodesys.ObjectGuid, devicesDeviceManagerProject[i].Children, deviceCodesys.ChildDevices, ref pastingDevices, ref droppedDevices);
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Reorders top-level tree modules to follow the editor's order, comparing position i of
        /// the matched editor modules with position i of the tree list. Example: editor [A, B],
        /// tree [B, A]: at i = 0 the tree holds B, A is found at 1 and moved to 0, giving [A, B];
        /// at i = 1 both agree.
        /// </summary>
        private bool HandleDeviceManagerProjectModifiedMoveDevices(LList<CdsDeviceReference> devicesDeviceManagerProject, ref LList<CdsDeviceObject> devicesCodesysProject)
        {
            bool changed = false;

            // A lambda cannot capture a ref parameter, so the list is copied into a local for the
            // FindAll predicates.
            var devicesCodesysProjectNoRef = devicesCodesysProject;
            // Only editor modules that match some tree module by id, name or object name take
            // part, so newly added ones do not shift the indices.
            LList<CdsDeviceReference> devicesToReorder = devicesDeviceManagerProject.FindAll((x) =>
            {
                return devicesCodesysProjectNoRef.FindAll((y) =>
                {
                    return (y.Id == x.Guid || y.Name == x.Name || y.ObjectName == x.Name);
                }).Count > 0;
            });

            for (int i = 0; i < devicesToReorder.Count; i++)
            {
                if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
                {
                    return false;
                }

                // Positions beyond the tree list have nothing to compare with and are skipped.
                if (i >= devicesCodesysProject.Count)
                {
                    continue;
                }

                string idExistingDevice = devicesToReorder[i].Guid;
                string nameExistingDevice = devicesToReorder[i].Name;

                if (devicesCodesysProject[i].Id != idExistingDevice)
                {
                    // Should be moved, find the object with the same metadata id
                    //
                    int currentObjectIndex = devicesCodesysProject.FindIndex(delegate (CdsDeviceObject codesysDevice)
                    {
                        return (codesysDevice.Id == idExistingDevice) || (codesysDevice.Name == nameExistingDevice) || (codesysDevice.ObjectName == nameExistingDevice);
                    });

                    if (currentObjectIndex >= 0 && currentObjectIndex != i)
                    {
                        // Move device
                        //
                        CdsDeviceObject deviceExisting = devicesCodesysProject.Find(delegate (CdsDeviceObject codesysDevice)
                        {
                            return (codesysDevice.Id == idExistingDevice) || (codesysDevice.Name == nameExistingDevice) || (codesysDevice.ObjectName == nameExistingDevice);
                        });

                        // Moved on the primary thread to index i directly under the system bus;
                        // only top-level modules are reordered.
                        APEnvironment.Engine.InvokeInPrimaryThread(new MoveDeviceDelegate(MoveDevice), new object[] {
                            _projectHandle, deviceExisting.ObjectGuid, _systemBusGuid, i, nameExistingDevice }, true);

                        // The local list mirrors the move so later positions compare against the
                        // new order.
                        CdsDeviceObject deviceCodesysExisting = devicesCodesysProject[currentObjectIndex];
                        devicesCodesysProject.RemoveAt(currentObjectIndex);
                        devicesCodesysProject.Insert(i, deviceCodesysExisting);
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Renames top-level tree objects whose name differs from the editor module's name. Tree
        /// modules with an empty Id are never matched here.
        /// </summary>
        private bool HandleDeviceManagerProjectModifiedRenameDevices(LList<CdsDeviceReference> devicesDeviceManagerProject, LList<CdsDeviceObject> devicesCodesysProject)
        {
            bool changed = false;
            for (int i = 0; i < devicesDeviceManagerProject.Count; i++)
            {   
                if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
                {
                    return false;
                }

                string idDeviceManagerModule = devicesDeviceManagerProject[i].Guid;
                string nameDeviceManagerModule = devicesDeviceManagerProject[i].Name;

                CdsDeviceObject deviceCodesys = devicesCodesysProject.Find(delegate (CdsDeviceObject codesysDevice)
                {
                    return codesysDevice.Id != string.Empty && (codesysDevice.Id == idDeviceManagerModule || codesysDevice.Name == nameDeviceManagerModule);
                });

                // Check if the device was renamed
                //
                if (deviceCodesys != null)
                {
                    bool needsRenaming = false;
                    Guid objectGuidChildDevice = deviceCodesys.ObjectGuid;

                    // The stored module name is compared when present; otherwise the object's own
                    // name is.
                    if (ModuleDataHelper.GetIdAndName(_projectHandle, objectGuidChildDevice, out _, out string nameCodesysModule))
                    {
                        needsRenaming = nameCodesysModule != nameDeviceManagerModule;
                    }
                    else
                    {
                        IMetaObjectStub metaDataStubChildDevice = APEnvironment.ObjectMgr.GetMetaObjectStub(_projectHandle, objectGuidChildDevice);
                        needsRenaming = metaDataStubChildDevice.Name != nameDeviceManagerModule;
                    }
                    if (needsRenaming)
                    {
                        // The rename runs on the primary thread and builds an IEC identifier from
                        // the editor name.
                        APEnvironment.Engine.InvokeInPrimaryThread(new RenameDeviceDelegate(RenameDevice), new object[] {
                            _projectHandle, objectGuidChildDevice, nameDeviceManagerModule }, true);
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Handles top-level tree modules whose stored Id is empty, pairing each with the editor
        /// module at the same child index under the system bus. Each such module counts as a
        /// change.
        /// </summary>
        private bool HandleDeviceManagerProjectModifiedUpdateDevices(LList<CdsDeviceReference> devicesDeviceManagerProject, LList<CdsDeviceObject> devicesCodesysProject)
        {
            bool changed = false;
            for (int i = 0; i < devicesCodesysProject.Count; i++)
            {
                if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != this._projectHandle)
                {
                    return false;
                }

                string idCodesysDevice = devicesCodesysProject[i].Id;
                string nameCodesysDevice = devicesCodesysProject[i].Name;

                // Handle modules that are not found in the DeviceManager project
                //
                if (idCodesysDevice == string.Empty)
                {
                    // The module is paired with the editor module at its index in the device tree:
                    // modules that the add pass put into the tree are not in the local list.
                    IOrderedSubObjects systemBusDevice = (IOrderedSubObjects)APEnvironment.ObjectMgr.GetObjectToRead(_projectHandle, _systemBusGuid).Object;
                    CdsDeviceReference deviceDeviceManagerProject = devicesDeviceManagerProject[systemBusDevice.GetChildIndex(devicesCodesysProject[i].ObjectGuid)];

                    // Only the renaming middleware subsystem sets the codesys module name
                    // (search for ModuleDeviceConfig.RENAMING_MIDDLEWARE_SUBSYSTEM for details)                    
                    if (nameCodesysDevice != deviceDeviceManagerProject.Name)
                    {
                        // Renames the editor module from its editor name to the tree object's
                        // name.
                        RenameSystemBusModule(devicesCodesysProject[i].ObjectGuid, deviceDeviceManagerProject.Name, devicesCodesysProject[i].ObjectName);
                    }
                    else
                    {
                        // With equal names, only the module's id, name and setup entry are
                        // refreshed from the editor.
                        UpdateIdAndNameAndSetupEntryInModuleDevice(devicesCodesysProject[i].ObjectGuid, nameCodesysDevice);
                    }

                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Waits while another run holds _inUpdateIoChannels, sleeping 20 ms and pumping window
        /// messages on each poll and setting _cancelUpdateIoChannels each time. After 5 seconds it
        /// proceeds anyway, at most about 250 polls. It then takes the flag, clears the cancel
        /// request and runs the recursive IO channel update.
        /// </summary>
        public bool HandleDeviceManagerProjectModifiedUpdateIoChannels(LList<CdsDeviceReference> devicesDeviceManagerProject, LList<CdsDeviceObject> devicesCodesysProject)
        {
            TimeSpan timeout = new TimeSpan(0, 0, 5);
            // Wall-clock time from DateTime.Now is used to measure the wait.
            DateTime startTime = DateTime.Now;

            // Wait until other thread finished.
            while (_inUpdateIoChannels)
            {
                TimeSpan runningTime = DateTime.Now - startTime;
                if (runningTime > timeout)
                {
                    // Get out of here if any other thread has locked us for more than 5 seconds.
                    // Note: some callers call this method on the primary thread which might cause a dead lock.
                    break;
                }

                _cancelUpdateIoChannels = true;
                System.Threading.Thread.Sleep(20);
                System.Windows.Forms.Application.DoEvents();
            }

            try
            {
                _inUpdateIoChannels = true;
                _cancelUpdateIoChannels = false;

                return IoChannelsHelper.UpdateIoChannelsRecursive(_projectHandle, devicesDeviceManagerProject, devicesCodesysProject);
            }
            finally
            {
                // The flag is released even when the helper throws; the exception is not caught
                // here.
                _inUpdateIoChannels = false;
            }
        }

        /// <summary>
        /// Its signature must match AddDevice, because InvokeInPrimaryThread passes the arguments
        /// as an object array in this order.
        /// </summary>
        private delegate void AddDeviceDelegate(int projectHandle, Guid parentObjectGuid, CdsDeviceReference deviceManagerDevice, IDeviceObject pastingObject, Guid deviceGuid, int index);

        /// <summary>
        /// Creates one tree module for an editor module, or inserts a pasted device in its place.
        /// Any exception is swallowed, so a failed add leaves the tree without that module.
        /// </summary>
        private void AddDevice(int projectHandle, Guid parentObjectGuid, CdsDeviceReference deviceManagerDevice, IDeviceObject pastingObject, Guid deviceGuid, int index)
        {
            try
            {
                // The editor gives the type as text; a non-numeric value such as "abc" ends the
                // add without creating anything, while "12" gives 12.
                if (!int.TryParse(deviceManagerDevice.DeviceIdentificationType, out int moduleType))
                {
                    return;
                }

                string moduleId = deviceManagerDevice.DeviceIdentificationId;
                string moduleVersion = deviceManagerDevice.DeviceIdentificationVersion;
                string moduleName = string.Empty;

                string moduleInstanceName = deviceManagerDevice.Name;

                IDeviceIdentification deviceId = APEnvironment.DeviceRepository.CreateDeviceIdentification(moduleType, moduleId, moduleVersion);
                IDeviceDescription deviceDescription = APEnvironment.DeviceRepository.GetDevice(deviceId);

                // With a device description found, its name is used for the device info, and a
                // non-blank default instance name replaces the editor name as the naming base.
                if (deviceDescription != null)
                {
                    moduleName = deviceDescription.DeviceInfo.Name;
                    if (deviceDescription.DeviceInfo is IDeviceInfo2 info2 && !String.IsNullOrWhiteSpace(info2.DefaultInstanceName))
                    {
                        moduleInstanceName = info2.DefaultInstanceName;
                    }
                }
                else if (moduleType == Constants.MODULE_TYPE)
                {
                    // Template device
                    //
                    moduleId = "0000 FFFF";
                    moduleVersion = "1.0.0.0";
                }

                IObjectFactory factory = APEnvironment.CreateDeviceObjectFactory();

                IDeviceObject device;
                if (pastingObject != null)
                {
                    device = pastingObject;
                }
                else
                {
                    // A new device object is built from string parameters; the last two tie it to
                    // this project and the parent guid.
                    device = (IDeviceObject)factory.Create(new string[] {
                        moduleType.ToString(),
                        moduleId,
                        moduleVersion,
                        string.Empty,
                        "0",
                        projectHandle.ToString(),
                        parentObjectGuid.ToString() });
                }

                // The editor guid and name are stored on the device before it is added; the setup
                // entry stays empty until refreshed below.
                ModuleDataHelper.UpdateIdAndNameAndSetupEntry(device, deviceManagerDevice.Guid, deviceManagerDevice.Name, string.Empty);

                IMetaObjectStub parentObject = ObjectsHelper.GetHostStub(_projectHandle, parentObjectGuid);
                // The unique identifier may differ from the editor name, which is handled by the
                // rename further down.
                string newName = ObjectsHelper.CreateUniqueIdentifier(_projectHandle, deviceManagerDevice.Name, moduleInstanceName, Guid.Empty, parentObject, null);

                Guid objectGuid = APEnvironment.ObjectMgr.AddObject(projectHandle, parentObjectGuid, deviceGuid, device, newName, index);
                // ObjectCreated is only called when AddObject returned a real guid.
                if (objectGuid != Guid.Empty)
                {
                    factory.ObjectCreated(projectHandle, objectGuid);
                }

                // Revalidate device object since somehow the static variable module.lastValidatedNames is not thread safe
                IMetaObject result = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
                device = (IDeviceObject)result.Object;
                // Uses the re-read object, so the device info is written to the instance held by
                // the object manager.
                ModuleDataHelper.UpdateDeviceInfoParameter(projectHandle, objectGuid, moduleName, device.DeviceIdentification);

                // Create IoChannels
                //
                if (moduleType == Constants.IOSUBBUSPORT_TYPE)
                {
                    // IO channels are created only for IOSUBBUSPORT_TYPE modules; the old list is
                    // null, so every channel from the editor is new.
                    IoChannelsHelper.UpdateIoChannels(projectHandle, objectGuid, null, deviceManagerDevice.IoChannels);
                }

                // If the tree name had to differ from the editor name, the editor module is
                // renamed to match the tree; otherwise only the module data is refreshed.
                if (newName != deviceManagerDevice.Name)
                {
                    RenameSystemBusModule((IDeviceObject)result.Object, deviceManagerDevice.Name);
                }
                else
                {
                    UpdateIdAndNameAndSetupEntryInModuleDevice(objectGuid, newName);
                }
            }
            catch
            {
            }
        }

        private delegate void RemoveDeviceDelegate(int projectHandle, Guid objectGuid);

        /// <summary>
        /// Removes one object; any failure is swallowed and the tree keeps it.
        /// </summary>
        private void RemoveDevice(int projectHandle, Guid objectGuid)
        {
            try
            {
                APEnvironment.ObjectMgr.RemoveObject(projectHandle, objectGuid);
            }
            catch
            {
            }
        }

        private delegate void MoveDeviceDelegate(int projectHandle, Guid objectGuid, Guid newParentObjectGuid, int newIndex, String name);

        /// <summary>
        /// After moving, the stored id, name and setup entry are refreshed under the editor name.
        /// Any failure is swallowed.
        /// </summary>
        private void MoveDevice(int projectHandle, Guid objectGuid, Guid newParentObjectGuid, int newIndex, string name)
        {
            try
            {
                APEnvironment.ObjectMgr.MoveObject(projectHandle, objectGuid, newParentObjectGuid, newIndex);
                UpdateIdAndNameAndSetupEntryInModuleDevice(objectGuid, name);
            }
            catch
            {
            }
        }

        private delegate void RenameDeviceDelegate(int projectHandle, Guid objectGuid, string newName);

        /// <summary>
        /// The object is renamed to the IEC identifier built from the editor name, only if its
        /// current name differs. The stored module name always receives the raw editor name.
        /// </summary>
        private void RenameDevice(int projectHandle, Guid objectGuid, String newName)
        {
            try
            {
                IMetaObjectStub metaDataStub = APEnvironment.ObjectMgr.GetMetaObjectStub(_projectHandle, objectGuid);
                string iecIdentifier = ObjectsHelper.BuildIecIdentifier(newName);
                if (metaDataStub.Name != iecIdentifier)
                {
                    APEnvironment.ObjectMgr.RenameObject(projectHandle, objectGuid, iecIdentifier);
                }
                
                UpdateIdAndNameAndSetupEntryInModuleDevice(objectGuid, newName);
            }
            catch
            {
            }
        }

        private delegate void UpdateIoChannelsDelegate(int projectHandle, Guid objectGuid, LList<CdsIoChannel> ioChannelsOld, LList<CdsIoChannel> ioChannelsNew);

        private delegate void UpdateIoChannelsRecursiveDelegate(int projectHandle, LList<CdsDeviceReference> devicesDeviceManagerProject, LList<CdsDeviceObject> devicesCodesysProject);

        /// <summary>
        /// The pasted devices are consumed front first by the next add pass and dropped when that
        /// synchronisation ends.
        /// </summary>
        public async Task PasteSystemBusModule(string setupEntry, string beforeDeviceName, LList<IDeviceObject> pastingDevices)
        {
            _pastingDevices = pastingDevices;
            await PasteSystemBusModule(setupEntry, beforeDeviceName);
        }

        /// <summary>
        /// While this list is set, the next add pass creates no devices; it is cleared when that
        /// synchronisation ends.
        /// </summary>
        public async Task DropSystemBusModule(string setupEntry, string beforeDeviceName, LList<IDeviceObject> droppedDevices)
        {
            _droppedDevices = droppedDevices;
            await PasteSystemBusModule(setupEntry, beforeDeviceName);
        }

        /// <summary>
        /// Renames the editor module oldName to newName, refreshes the tree module's stored data
        /// with newName, and then stores the project now or marks it pending inside a compound
        /// action.
        /// </summary>
        public async Task RenameSystemBusModule(Guid moduleGuid, string oldName, string newName)
        {
            try
            {
                string scriptLog = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    scriptLog = "console.log('CODESYS: Set device name');";
                }

                await _webBrowser.ExecuteScriptAsync(scriptLog + "DeviceManagerProvider.setDeviceName(" + JsonConvert.ToString(oldName, '\'') + ", " + JsonConvert.ToString(newName, '\'') + ");");

                await UpdateIdAndNameAndSetupEntryInModuleDevice(moduleGuid, newName);

                if (!APEnvironment.DevicesChangeHandler.InCompoundAction)
                {
                    await UpdateProjectInSystemBusDevice(false, true);
                }
                else
                {
                    _updateProjectInSystemBusDevicePending = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The stored module name, when present, is used as the editor-side old name instead of the
        /// argument. The object's current name becomes the new editor name and the stored name.
        /// </summary>
        public async Task RenameSystemBusModule(IDeviceObject moduleDevice, string oldName)
        {
            try
            {
                string moduleDeviceName = oldName;
                if (ModuleDataHelper.GetIdAndName(moduleDevice, out _, out string nameCodesysModule))
                {
                    moduleDeviceName = nameCodesysModule;
                }

                string scriptLog = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    scriptLog = "console.log('CODESYS: Set device name');";
                }

                await _webBrowser.ExecuteScriptAsync(scriptLog + "DeviceManagerProvider.setDeviceName(" + JsonConvert.ToString(moduleDeviceName, '\'') + ", " + JsonConvert.ToString(moduleDevice.MetaObject.Name, '\'') + ");");

                await UpdateIdAndNameAndSetupEntryInModuleDevice(moduleDevice.MetaObject.ObjectGuid, moduleDevice.MetaObject.Name);

                if (!APEnvironment.DevicesChangeHandler.InCompoundAction)
                {
                    await UpdateProjectInSystemBusDevice(false, true);
                }
                else
                {
                    _updateProjectInSystemBusDevicePending = true;
                }
            }
            catch
            {
            }
        }

        private bool _inUpdateDevicesInDeviceTree = false;
        /// <summary>
        /// Held while an IO channel update runs; a second caller waits on it for at most 5 seconds.
        /// </summary>
        private bool _inUpdateIoChannels = false;
        /// <summary>
        /// Set by a caller waiting for a running IO channel update and cleared when the next update
        /// starts.
        /// </summary>
        private bool _cancelUpdateIoChannels = false;
        /// <summary>
        /// Pasted devices waiting for new modules; the add pass takes them front first.
        /// </summary>
        private LList<IDeviceObject> _pastingDevices = null;
        private LList<IDeviceObject> _droppedDevices = null;
    }
}
