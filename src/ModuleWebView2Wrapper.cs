/*
 * Binds one module device of a project to a WebView2-hosted device-manager page and keeps the
 * page's data and the device objects in step. When the page reports a change,
 * HandleDeviceManagerProjectModified takes the device either from the attached connector editor or
 * from the object manager. For a sub-bus module it updates the whole parent chain, including IO
 * channels; otherwise it updates only the module's id, name and setup entry. It then calls
 * UpdateProjectInSystemBusDevice to push the page's project string to the system bus device, the
 * connector editor pages and the system-bus WebView2 instance. All of this runs inside one undo
 * compound action. The fields _messages and the two stopwatches hold optional timing messages that
 * are posted to the message storage at the end.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using _3S.CoDeSys;
using _3S.CoDeSys.Controls;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.InstanceMapping;
using _3S.CoDeSys.Utilities;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Wrapper for a module's connector editor page; the project handle and system bus guid are
    /// kept by the base class and are used together with the module guid below.
    /// </summary>
    public class ModuleWebView2Wrapper : AbstractWebView2Wrapper
    {
        /// <summary>
        /// Object guid of the module device; used to read or modify it through the object manager
        /// when no editor page is attached, and as part of the re-entrancy key.
        /// </summary>
        private System.Guid _moduleGuid;
        /// <summary>
        /// May be null, which the checks below handle; when set, device objects come from its
        /// connector editor frame, and changes made through it are not stored with SetObject here.
        /// </summary>
        private ModuleConnectorEditorPage _editorPage;
        /// <summary>
        /// Started only on the sub-bus path of HandleDeviceManagerProjectModified and read for the
        /// final "end … ms" message.
        /// </summary>
        private Stopwatch _stopWatchTotal;
        /// <summary>
        /// Restarted before each measured step and read for the per-step messages;
        /// UpdateProjectInSystemBusDevice uses it only when _messages is non-null, which happens
        /// only after both stopwatches are created.
        /// </summary>
        private Stopwatch _stopWatchSingleStep;

        public ModuleWebView2Wrapper(int projectHandle, System.Guid systemBusGuid, System.Guid moduleGuid, ModuleConnectorEditorPage editorPage) : base(projectHandle, systemBusGuid)
        {
            _moduleGuid = moduleGuid;
            _editorPage = editorPage;
        }

        protected override System.Windows.Forms.Control ParentControl
        {
            get { return _editorPage.WebView2ParentControl; }
        }

        /// <summary>
        /// The as-cast yields null when the page is null or does not implement
        /// IDeviceManagerErrorPage.
        /// </summary>
        protected override IDeviceManagerErrorPage ErrorPage
        {
            get { return _editorPage as IDeviceManagerErrorPage; }
        }

        /// <summary>
        /// Returns the id reported by ModuleDataHelper.GetIdAndName, or an empty string when that
        /// call returns false.
        /// </summary>
        protected override string GetDeviceIdForShow()
        {
            IDeviceObject device;
            // The editor frame's device object is used only when both the page and its frame
            // exist; otherwise the stored object is read by guid.
            if (_editorPage != null && _editorPage.Editor.ConnectorEditorFrame != null)
            {
                device = _editorPage.Editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            }
            else
            {
                device = APEnvironment.ObjectMgr.GetObjectToRead(_projectHandle, _moduleGuid).Object as IDeviceObject;
            }
            string id;
            string name;
            if (ModuleDataHelper.GetIdAndName(device, out id, out name))
            {
                return id;
            }
            return string.Empty;
        }

        /// <summary>
        /// Same lookup as GetDeviceIdForShow but returns the name part, or an empty string on
        /// failure.
        /// </summary>
        protected override string GetDeviceName()
        {
            IDeviceObject device;
            if (_editorPage != null)
            {
                device = _editorPage.Editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            }
            else
            {
                device = APEnvironment.ObjectMgr.GetObjectToRead(_projectHandle, _moduleGuid).Object as IDeviceObject;
            }
            string id;
            string name;
            if (ModuleDataHelper.GetIdAndName(device, out id, out name))
            {
                return name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Entry point for a change reported by the page: refreshes the device data, then pushes
        /// the whole project to the other instances. Any exception ends it silently, but the
        /// finally block still closes the undo action and clears the flags.
        /// </summary>
        public override async Task HandleDeviceManagerProjectModified()
        {
            // Nothing is done until the base class marks the page's project as loaded.
            if (!_deviceManagerProjectLoaded)
            {
                return;
            }
            // The key has the form "<system bus guid> <module guid>". It is added once to the
            // shared set, with Contains preventing duplicates, and removed in the outer finally,
            // so the change handler can see which bus/module pair is being handled.
            string key = string.Format("{0} {1}", _systemBusGuid, _moduleGuid);
            if (!APEnvironment.DevicesChangeHandler.InModuleHandleDeviceManagerProjectModified.Contains(key))
            {
                APEnvironment.DevicesChangeHandler.InModuleHandleDeviceManagerProjectModified.Add(key);
            }
            // Fetched before the try so the finally block can end the compound action even when a
            // step throws.
            IUndoManager undoMgr = APEnvironment.ObjectMgr.GetUndoManager(_projectHandle);
            try
            {
                _inHandleDeviceManagerProjectModified = true;
                // Groups every device-object modification of this run into one undo step;
                // EndCompoundAction in the finally closes it on all paths.
                undoMgr.BeginCompoundAction("DeviceManager UpdateModules");
                IDeviceObject device;
                if (_editorPage != null)
                {
                    device = _editorPage.Editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
                }
                else
                {
                    device = APEnvironment.ObjectMgr.GetObjectToRead(_projectHandle, _moduleGuid).Object as IDeviceObject;
                }
                // The sub-bus path is taken for an Io device that has at least one sub-object, or
                // for either IoLink type; any other device falls through to the single-module
                // update further down.
                if ((device.DeviceIdentification.Type == (int) LorriroDeviceObjectType.Io
                        && device.MetaObject.SubObjectGuids.Length > 0)
                    || device.DeviceIdentification.Type == (int) LorriroDeviceObjectType.IoLink
                    || device.DeviceIdentification.Type == (int) LorriroDeviceObjectType.IoLinkInSubBusModule)
                {
                    // can be subbus module connected directly or subbus module which is connected via one or more system bus couplers
                    try
                    {
                        // A fresh message list per run; because it is non-null from here on,
                        // UpdateProjectInSystemBusDevice also adds its timing messages to it.
                        _messages = new LList<string>();
                        _stopWatchTotal = Stopwatch.StartNew();
                        _stopWatchSingleStep = Stopwatch.StartNew();
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            _messages.Add("------ Handle project modified start ------");
                        }
                        // Cancellation is checked before the sub-bus update starts; if it is
                        // requested, the run is marked cancelled and the project is not pushed.
                        if (!_cancelHandleDeviceManagerProjectModified)
                        {
                            await UpdateIdAndNameAndSetupEntryAndIoChannelsInSubBusModuleDevices(device);
                        }
                        else
                        {
                            _handleDeviceManagerProjectModifiedCancelled = true;
                        }
                        // The sub-bus update can itself set the cancelled flag between its steps,
                        // so the flag is checked again before the project is pushed.
                        if (_handleDeviceManagerProjectModifiedCancelled)
                        {
                            _handleDeviceManagerProjectModifiedCancelled = true;
                            return;
                        }
                        // After the sub-bus devices are updated, the full project is pushed. The
                        // return skips the single-module update below, while both finally blocks
                        // still run.
                        await UpdateProjectInSystemBusDevice(false, true); // now updating everything to make handling easier
                        return;
                    }
                    finally
                    {
                        // Messages are posted only when time measurement is enabled; the list is
                        // handed to the primary thread and cleared there after posting.
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            if (_handleDeviceManagerProjectModifiedCancelled)
                            {
                                _messages.Add("Handle project modified cancelled");
                            }
                            _messages.Add(string.Format("------ Handle project modified end {0} ms ------", _stopWatchTotal.ElapsedMilliseconds));
                            APEnvironment.Engine.InvokeInPrimaryThread(new VoidDelegate(() =>
                            {
                                foreach (var message in _messages)
                                {
                                    DeviceManagerMessage deviceManagerMessage = new DeviceManagerMessage(message, _3S.CoDeSys.Core.Messages.Severity.Text, _projectHandle, _systemBusGuid);
                                    APEnvironment.MessageStorage.AddMessage(DeviceManagerMessageCategory.Instance, deviceManagerMessage);
                                }
                                _messages = null;
                            }), null, true);
                        }
                        // Both stopwatches are stopped whether the run finished, was cancelled or
                        // threw.
                        _stopWatchTotal.Stop();
                        _stopWatchSingleStep.Stop();
                    }
                }
                // Single-module path: _messages is null here, so UpdateProjectInSystemBusDevice
                // records no timing messages.
                _messages = null;
                // Module data is refreshed first so the device object matches the page before the
                // project string is pushed to the other instances.
                await UpdateIdAndNameAndSetupEntryInModuleDevice(device);
                await UpdateProjectInSystemBusDevice(false, true); // now updating everything to make handling easier
            }
            catch
            {
                // Any failure ends handling quietly; the finally below still runs.
                return;
            }
            finally
            {
                // undoMgr can be null if GetUndoManager returned none; BeginCompoundAction would
                // then have thrown into the catch, and this check avoids a second exception here.
                if (undoMgr != null)
                {
                    undoMgr.EndCompoundAction();
                }
                _inHandleDeviceManagerProjectModified = false;
                // Removing the key reopens handling for this bus/module pair.
                APEnvironment.DevicesChangeHandler.InModuleHandleDeviceManagerProjectModified.Remove(key);
            }
        }

        /// <summary>
        /// Reads the project string from the page and, if its CRC differs from the last pushed
        /// value, stores it in the system bus device, optionally in the connector editor pages, and
        /// in the system-bus WebView2 instance. Any exception is swallowed.
        /// </summary>
        public override async Task UpdateProjectInSystemBusDevice(bool updateTaskConfig, bool includeEditors)
        {
            // The pending flag is cleared first, so it is reset even when the call returns early
            // below.
            _updateProjectInSystemBusDevicePending = false;
            // Re-entrancy guard: a call that arrives while an earlier one is still awaiting the
            // page returns at once instead of pushing twice.
            if (_inUpdateProjectInSystemBusDevice)
            {
                return;
            }
            // Only the primary project is synchronised; a wrapper whose project handle is not the
            // primary one does nothing.
            if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
            {
                return;
            }
            Stopwatch stopWatchUpdateProject = Stopwatch.StartNew();
            try
            {
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                {
                    _messages.Add("--- Update project in all other instances start ---");
                    _stopWatchSingleStep.Restart();
                }
                _inUpdateProjectInSystemBusDevice = true;
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                {
                    _messages.Add("> Execute getProject");
                    _stopWatchSingleStep.Restart();
                }
                // The script returns the promise object serialised to JSON; the project string is
                // read from its __zone_symbol__value field below.
                string json = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getProject().then();");
                // ExecuteScriptAsync gives the text "null" for a null result, so both that and an
                // empty result are treated as failure.
                if (!string.IsNullOrWhiteSpace(json) && json != "null")
                {
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                    {
                        _messages.Add(string.Format("   getProject executed {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                    }
                    var jsonPromiseObjectStringReturn = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(json);
                    var project = jsonPromiseObjectStringReturn.__zone_symbol__value;
                    if (!string.IsNullOrWhiteSpace(project))
                    {
                        // The CRC is computed over the UTF-8 bytes of the project string. When it
                        // equals the last value pushed, all other instances are left alone, which
                        // stops changes from echoing back and forth between the instances.
                        byte[] projectBytes = Encoding.UTF8.GetBytes(project);
                        CRCSum crc32 = new CRCSum();
                        uint projectCrc = crc32.CRC32Finish(projectBytes, projectBytes.Length);
                        if (projectCrc != _projectCrc)
                        {
                            if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                            {
                                _messages.Add("> Project changed, update project in other instances");
                                _stopWatchSingleStep.Restart();
                            }
                            // The new CRC is stored before the other instances are updated, so an
                            // update echoed back from them finds an equal CRC and stops.
                            _projectCrc = projectCrc;
                            string config = string.Empty;
                            // The configuration is fetched only when the system bus supports the
                            // new deploy data; otherwise an empty string is passed on.
                            if (SystemBusDataHelper.SupportsNewDeployData(_projectHandle, _systemBusGuid))
                            {
                                string configJson = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getConfiguration().then();");
                                if (!string.IsNullOrWhiteSpace(configJson) && configJson != "null")
                                {
                                    jsonPromiseObjectStringReturn = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(configJson);
                                    config = jsonPromiseObjectStringReturn.__zone_symbol__value;
                                }
                            }
                            // The CRC and this wrapper are passed along with the project, so the
                            // system bus device data and the sender are known to the helper.
                            SystemBusDataHelper.UpdateProject(_projectHandle, _systemBusGuid, project, config, projectCrc, this);
                            if (includeEditors)
                            {
                                // With includeEditors false, the connector editor pages keep their
                                // current project.
                                EditorsHelper.UpdateProjectInConnectorEditorPages(_projectHandle, _systemBusGuid, _moduleGuid, project, this);
                            }
                            // Finally pushes the same project string into the system-bus WebView2
                            // instance, passing this wrapper as the source.
                            await APEnvironment.DevicesChangeHandler.GetWebView2(_projectHandle, _systemBusGuid).SetProject(project, this);
                            if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                            {
                                _messages.Add(string.Format("   Projects in all other instances updated {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                            }
                        }
                        else
                        {
                            if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                            {
                                _messages.Add(string.Format("   Project not changed, no update in any instance {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                            }
                        }
                    }
                }
                else
                {
                    // A missing or "null" result from getProject leaves every instance untouched.
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                    {
                        _messages.Add(string.Format("   getProject failed {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                    }
                }
            }
            catch
            {
                // Exceptions are not propagated; the finally still clears the re-entrancy guard.
                return;
            }
            finally
            {
                // Cleared on every path so that later calls are not blocked.
                _inUpdateProjectInSystemBusDevice = false;
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && _messages != null)
                {
                    _messages.Add(string.Format("--- Update project in other instances end {0} ms ---", stopWatchUpdateProject.ElapsedMilliseconds));
                }
                stopWatchUpdateProject.Stop();
            }
        }

        /// <summary>
        /// Asks the page for the module's device entry by its current name and writes id, name and
        /// setup entry back to the device object when any of them differs. Any exception is
        /// swallowed.
        /// </summary>
        private async Task UpdateIdAndNameAndSetupEntryInModuleDevice(IDeviceObject device)
        {
            try
            {
                string currentId;
                string currentName;
                string currentSetupEntry;
                // When the helper finds no stored data, the object's own name is used for the
                // query and the current id and setup entry stay at whatever the out parameters
                // hold.
                if (!ModuleDataHelper.GetIdAndNameAndSetupEntry(device, out currentId, out currentName, out currentSetupEntry))
                {
                    currentName = device.MetaObject.Name;
                }
                // SerializeObject turns the name into a quoted, escaped JavaScript string literal;
                // a null name becomes "".
                string json = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getDevice(" + JsonConvert.SerializeObject(currentName ?? string.Empty) + ").then();");
                if (!string.IsNullOrWhiteSpace(json) && json != "null")
                {

                    // If the field is missing, IndexOf returns -1 and the next IndexOf throws,
                    // which ends the method through the outer catch.
                    var indexSymbol = json.IndexOf("__zone_symbol__value");
                    var indexStart = json.IndexOf('\"', indexSymbol);
                    var getDevice = json.Substring(indexStart);
                    // Extracts the raw value text. For json
                    // {"s":true,"__zone_symbol__value":"{\"id\":\"a\"}"} the substring starts at
                    // the key's closing quote, the trims remove ", :, " at the front and } then "
                    // at the end, and the Replace below yields {"id":"a"}. This relies on the
                    // value being the last field of the object.
                    getDevice = getDevice.Trim().TrimStart('\"').Trim().TrimStart(':').Trim().TrimStart('\"').Trim().TrimEnd('}').Trim().TrimEnd('\"').Trim();
                    getDevice = getDevice.Replace("\\\"", "\"");
                    getDevice = getDevice.Replace('\'', '\'');
                    // The same value is deserialised separately to get id and name, while
                    // getDevice keeps the whole text as the setup entry.
                    var jsonPromiseObjectStringReturn = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(json);
                    var anonymousDevice = new
                    {
                        id = string.Empty,
                        name = string.Empty
                    };
                    var deserializedObject = JsonConvert.DeserializeAnonymousType(jsonPromiseObjectStringReturn.__zone_symbol__value, anonymousDevice);
                    // A write happens only if the id, the name or the setup entry differs from
                    // what the device already holds.
                    if (deserializedObject.id != currentId || deserializedObject.name != currentName || getDevice != currentSetupEntry)
                    {
                        // With an editor page, the device object is taken from its frame for
                        // modification. Otherwise it is fetched from the object manager and stored
                        // again in the finally, even if the update throws.
                        IMetaObject metaObjectModule = null;
                        try
                        {
                            IDeviceObject deviceObject;
                            if (_editorPage != null)
                            {
                                deviceObject = _editorPage.Editor.ConnectorEditorFrame.GetAssociatedDeviceObject(true);
                                metaObjectModule = deviceObject.MetaObject;
                            }
                            else
                            {
                                metaObjectModule = APEnvironment.ObjectMgr.GetObjectToModify(_projectHandle, _moduleGuid);
                                deviceObject = metaObjectModule.Object as IDeviceObject;
                            }
                            ModuleDataHelper.UpdateIdAndNameAndSetupEntry(deviceObject, deserializedObject.id, deserializedObject.name, getDevice);
                        }
                        finally
                        {
                            if (_editorPage == null && metaObjectModule != null)
                            {
                                APEnvironment.ObjectMgr.SetObject(metaObjectModule, true, null);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Failures, including JSON errors, leave the device unchanged and are not
                // reported.
                return;
            }
        }

        /// <summary>
        /// Finds the parent sub-bus module and its sub-devices, runs one script that returns the
        /// page's device setup plus getDevice results for a list of names, then updates the parent
        /// module and each relevant sub-device. Cancellation is checked between steps, and any
        /// exception is swallowed.
        /// </summary>
        private async Task UpdateIdAndNameAndSetupEntryAndIoChannelsInSubBusModuleDevices(IDeviceObject device)
        {
            Stopwatch stopWatchUpdateDataAndIoChannels = Stopwatch.StartNew();
            try
            {
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                {
                    _messages.Add("--- Update IO Link modules start ---");
                    _messages.Add("> Determine parent module");
                    _stopWatchSingleStep.Restart();
                }
                LList<Tuple<System.Guid, string, string, string>> allSubBusSubDeviceGuids;
                // Each tuple holds the object guid in Item1, the device-manager id in Item2, the
                // name in Item3 and the setup entry in Item4, as the comparisons below show.
                Tuple<System.Guid, string, string, string> parentSubBusModuleGuid = ObjectsHelper.GetParentSubBusModule(_projectHandle, _moduleGuid, _systemBusGuid, out allSubBusSubDeviceGuids);
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                {
                    _messages.Add(string.Format("   Parent module determined {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                }
                // Returning here leaves the flag set, so HandleDeviceManagerProjectModified also
                // stops before pushing the project.
                if (_cancelHandleDeviceManagerProjectModified)
                {
                    _handleDeviceManagerProjectModifiedCancelled = true;
                    return;
                }
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                {
                    _messages.Add("> Execute getDevices");
                    _stopWatchSingleStep.Restart();
                }
                // deviceNames and deviceGuids are filled in the same order, so the position of a
                // guid in deviceGuids is the index of its result in getDeviceResults. The parent
                // always comes first.
                LList<string> deviceNames = new LList<string>() { JsonConvert.SerializeObject(parentSubBusModuleGuid.Item3 ?? string.Empty) };
                LList<System.Guid> deviceGuids = new LList<System.Guid> { parentSubBusModuleGuid.Item1 };
                // For an IoLinkInSubBusModule device only the parent and that device are queried.
                // Otherwise every entry from index 1 is queried; for example, 4 entries give 4
                // names and 4 results.
                if (device.DeviceIdentification.Type == (int) LorriroDeviceObjectType.IoLinkInSubBusModule)
                {
                    var subDevice = allSubBusSubDeviceGuids.Find(x => x.Item1 == device.MetaObject.ObjectGuid);
                    deviceNames.Add(JsonConvert.SerializeObject(subDevice.Item3 ?? string.Empty));
                    deviceGuids.Add(subDevice.Item1);
                }
                else
                {
                    for (var i = 1; i < allSubBusSubDeviceGuids.Count; i++)
                    {
                        deviceNames.Add(JsonConvert.SerializeObject(allSubBusSubDeviceGuids[i].Item3 ?? string.Empty));
                        deviceGuids.Add(allSubBusSubDeviceGuids[i].Item1);
                    }
                }
                // The names are already JSON string literals, so joining them with ", " inside [ ]
                // forms a JavaScript array literal.
                string deviceNamesScript = string.Join(", ", deviceNames.ToArray());
                StringBuilder sbGetDevicesScript = new StringBuilder();
                sbGetDevicesScript.Append("function getDeviceSetupAndDevices(names) {");
                sbGetDevicesScript.Append("const ret1 = DeviceManagerProvider.getDeviceSetup();");
                sbGetDevicesScript.Append("ret2 = new Array();");
                // Each getDevice promise's value is read at once from __zone_symbol__value inside
                // the script, so one ExecuteScriptAsync call returns all results together.
                sbGetDevicesScript.Append("names.forEach(function(name) { const getDeviceResult = DeviceManagerProvider.getDevice(name); ret2[ret2.length] = getDeviceResult.__zone_symbol__value; });");
                sbGetDevicesScript.Append("const ret = { getDeviceSetupResult : ret1.__zone_symbol__value, getDeviceResults : ret2 };");
                sbGetDevicesScript.Append("return ret; };");
                sbGetDevicesScript.Append("getDeviceSetupAndDevices([ " + deviceNamesScript + " ]);");
                string returnedValue = await _webBrowser.ExecuteScriptAsync(sbGetDevicesScript.ToString());
                if (!string.IsNullOrWhiteSpace(returnedValue) && returnedValue != "null")
                {
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                    {
                        _messages.Add(string.Format("   getDevices executed {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                    }
                    if (_cancelHandleDeviceManagerProjectModified)
                    {
                        _handleDeviceManagerProjectModifiedCancelled = true;
                        return;
                    }
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                    {
                        _messages.Add("> Read result");
                        _stopWatchSingleStep.Restart();
                    }
                    JsonDeviceManagerIoLinkDeviceSetupReturn promiseResult = JsonConvert.DeserializeObject<JsonDeviceManagerIoLinkDeviceSetupReturn>(returnedValue);
                    // The parent is looked up in the whole device setup by its device-manager id
                    // (Item2).
                    DeviceManagerDeviceReference2 deviceReferenceParentSubModule = promiseResult.getDeviceSetupResult.FindDevice(parentSubBusModuleGuid.Item2);
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                    {
                        _messages.Add(string.Format("   Result read {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                        _messages.Add("> Unescape result");
                        _stopWatchSingleStep.Restart();
                    }
                    // Regex.Escape escapes characters such as {, [, ( and white space, and
                    // TrimStart removes leading backslashes: "{x y}" becomes "\{x\ y}" and then
                    // "{x\ y}". The same form is written below, so the comparison with Item4
                    // compares like with like.
                    string parentDeviceSetupEntry = Regex.Escape(promiseResult.getDeviceResults[0]).TrimStart('\\');
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                    {
                        _messages.Add(string.Format("   Result unescaped {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                    }
                    if (deviceReferenceParentSubModule.guid != parentSubBusModuleGuid.Item2 || deviceReferenceParentSubModule.name != parentSubBusModuleGuid.Item3 || parentDeviceSetupEntry != parentSubBusModuleGuid.Item4)
                    {
                        if (_cancelHandleDeviceManagerProjectModified)
                        {
                            _handleDeviceManagerProjectModifiedCancelled = true;
                            return;
                        }
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            _messages.Add("> Update data in parent module device object " + deviceReferenceParentSubModule.name);
                            _stopWatchSingleStep.Restart();
                        }
                        IMetaObject metaObjectParentModule = null;
                        IDeviceObject deviceObjectParentModule;
                        bool saveMetaObjectParentModule = false;
                        try
                        {
                            // The attached editor's object is used only when this wrapper's own
                            // module is the parent. Otherwise an open editor's object is
                            // preferred, and only an object taken from the object manager is
                            // marked to be stored again.
                            if (_editorPage != null && parentSubBusModuleGuid.Item1 == _moduleGuid)
                            {
                                deviceObjectParentModule = _editorPage.Editor.ConnectorEditorFrame.GetAssociatedDeviceObject(true);
                                metaObjectParentModule = deviceObjectParentModule.MetaObject;
                            }
                            else
                            {
                                var editors = APEnvironment.Engine.EditorManager.GetEditors(_projectHandle, parentSubBusModuleGuid.Item1);
                                if (editors.Length > 0)
                                {
                                    deviceObjectParentModule = editors[0].GetObjectToModify().Object as IDeviceObject;
                                    metaObjectParentModule = deviceObjectParentModule.MetaObject;
                                }
                                else
                                {
                                    metaObjectParentModule = APEnvironment.ObjectMgr.GetObjectToModify(_projectHandle, parentSubBusModuleGuid.Item1);
                                    deviceObjectParentModule = metaObjectParentModule.Object as IDeviceObject;
                                    saveMetaObjectParentModule = true;
                                }
                            }
                            ModuleDataHelper.UpdateIdAndNameAndSetupEntry(deviceObjectParentModule, deviceReferenceParentSubModule.guid, deviceReferenceParentSubModule.name, parentDeviceSetupEntry);
                        }
                        finally
                        {
                            // Objects obtained from an editor are not stored here; only the object
                            // manager copy is written back, even when the update throws.
                            if (saveMetaObjectParentModule)
                            {
                                APEnvironment.ObjectMgr.SetObject(metaObjectParentModule, true, null);
                            }
                        }
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            _messages.Add(string.Format("   Data updated {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                        }
                    }

                    // For an IoLinkInSubBusModule device only entry 0 and the device itself are
                    // processed; for other types every entry is processed.
                    for (int i = 0; i < allSubBusSubDeviceGuids.Count; i++)
                    {
                        if (device.DeviceIdentification.Type != (int) LorriroDeviceObjectType.IoLinkInSubBusModule
                            || device.DeviceIdentification.Type == (int) LorriroDeviceObjectType.IoLinkInSubBusModule
                                && (i == 0 || allSubBusSubDeviceGuids[i].Item1 == device.MetaObject.ObjectGuid)) // avoid handling of unnecessary modules
                        {
                            string deviceSetupEntry = string.Empty;
                            // Entry 0 always gets an empty setup entry; only later entries take
                            // one from the results.
                            if (i > 0)
                            {
                                // When every entry was queried, the results line up with the list
                                // by index. Otherwise the result index comes from deviceGuids:
                                // with 4 entries and the device at index 2, deviceGuids is
                                // [parent, device], so IndexOf gives 1.
                                if (allSubBusSubDeviceGuids.Count == promiseResult.getDeviceResults.Length)
                                {
                                    deviceSetupEntry = promiseResult.getDeviceResults[i];
                                }
                                else
                                {
                                    int indDeviceResults = deviceGuids.IndexOf(allSubBusSubDeviceGuids[i].Item1);
                                    if (indDeviceResults != -1 && indDeviceResults < promiseResult.getDeviceResults.Length)
                                    {
                                        deviceSetupEntry = promiseResult.getDeviceResults[indDeviceResults];
                                    }
                                }
                            }
                            // Runs synchronously; each call catches its own exceptions, so one
                            // failing sub-device does not stop the loop.
                            UpdateIdAndNameAndSetupEntryAndIoChannelsInSubBusModuleDevice(allSubBusSubDeviceGuids[i], deviceSetupEntry, deviceReferenceParentSubModule);
                        }
                    }
                }
                else
                {
                    // A missing or "null" script result leaves all devices unchanged.
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                    {
                        _messages.Add(string.Format("   getDevices failed {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                // The end message is written on every path, including cancellation and exceptions.
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                {
                    _messages.Add(string.Format("--- Update IO Link modules end {0} ms ---", stopWatchUpdateDataAndIoChannels.ElapsedMilliseconds));
                }
                stopWatchUpdateDataAndIoChannels.Stop();
            }
        }

        /// <summary>
        /// Updates one sub-bus device from the parent's device reference: id, name and setup entry
        /// when they differ, and IO channels when the device is of type IoLinkInSubBusModule. Any
        /// exception is swallowed.
        /// </summary>
        private void UpdateIdAndNameAndSetupEntryAndIoChannelsInSubBusModuleDevice(Tuple<System.Guid, string, string, string> currentSubBusModuleData, string setupEntry, DeviceManagerDeviceReference2 deviceReferenceParentSubModule)
        {
            try
            {
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                {
                    _messages.Add("> Find device " + currentSubBusModuleData.Item2 + " in Device Manager device setup");
                    _stopWatchSingleStep.Restart();
                }
                // The device is searched only below the parent's reference, not in the whole
                // device setup.
                DeviceManagerDeviceReference2 subBusModuleDeviceReference = deviceReferenceParentSubModule.FindDevice(currentSubBusModuleData.Item2);
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                {
                    _messages.Add(string.Format("   Device found {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                    _messages.Add("> Unescape data");
                    _stopWatchSingleStep.Restart();
                }
                // Brought into the same escaped form as the parent's setup entry before it is
                // compared with Item4.
                setupEntry = Regex.Escape(setupEntry).TrimStart('\\');
                if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                {
                    _messages.Add(string.Format("   Data unescaped {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                }
                IEditor editor = null;
                IMetaObject metaObject = null;
                IDeviceObject subBusDeviceObject;
                bool updateMetaObject = false;
                bool updateIoChannels = false;
                try
                {
                    // An open editor's object is preferred; it is not stored again in the finally
                    // block, while an object taken from the object manager is.
                    IEditor[] editors = APEnvironment.Engine.EditorManager.GetEditors(_projectHandle, currentSubBusModuleData.Item1);
                    if (editors.Length > 0)
                    {
                        editor = editors[0];
                        subBusDeviceObject = editor.GetObjectToModify().Object as IDeviceObject;
                        metaObject = subBusDeviceObject.MetaObject;
                    }
                    else
                    {
                        metaObject = APEnvironment.ObjectMgr.GetObjectToModify(_projectHandle, currentSubBusModuleData.Item1);
                        subBusDeviceObject = metaObject.Object as IDeviceObject;
                    }
                    if (subBusModuleDeviceReference.guid != currentSubBusModuleData.Item2 || subBusModuleDeviceReference.name != currentSubBusModuleData.Item3 || setupEntry != currentSubBusModuleData.Item4)
                    {
                        updateMetaObject = true;
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            _messages.Add("> Update data in device object " + currentSubBusModuleData.Item3);
                            _stopWatchSingleStep.Restart();
                        }
                        ModuleDataHelper.UpdateIdAndNameAndSetupEntry(subBusDeviceObject, subBusModuleDeviceReference.guid, subBusModuleDeviceReference.name, setupEntry);
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            _messages.Add(string.Format("   Data updated {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                        }
                    }
                    // The reference type is a string, so the enum value is compared as its decimal
                    // text.
                    if (subBusModuleDeviceReference.type == ((int) LorriroDeviceObjectType.IoLinkInSubBusModule).ToString())
                    {
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            _messages.Add("> Update IO channels in device object " + subBusModuleDeviceReference.name);
                            _stopWatchSingleStep.Restart();
                        }
                        // Records whether the IO channels actually changed; this decides below
                        // whether the object is stored as changed and whether editor pages are
                        // refreshed.
                        updateIoChannels = IoChannelsHelper.UpdateIoChannels(subBusDeviceObject, subBusModuleDeviceReference);
                        if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged)
                        {
                            _messages.Add(string.Format("   IO channels updated {0} ms", _stopWatchSingleStep.ElapsedMilliseconds));
                        }
                    }
                }
                finally
                {
                    // Only an object taken from the object manager is passed back with SetObject,
                    // together with whether anything changed.
                    if (metaObject != null && editor == null)
                    {
                        APEnvironment.ObjectMgr.SetObject(metaObject, updateMetaObject || updateIoChannels, null);
                        // After the object is stored, editors are looked up again so that an open
                        // editor's pages can show the new channels.
                        if (updateIoChannels)
                        {
                            IEditor[] editors2 = APEnvironment.Engine.EditorManager.GetEditors(_projectHandle, currentSubBusModuleData.Item1);
                            if (editors2.Length > 0)
                            {
                                editor = editors2[0];
                            }
                        }
                    }
                    // Covers both cases: an editor found at the start, or one found after storing
                    // the object.
                    if (editor != null && updateIoChannels)
                    {
                        IoChannelsHelper.UpdateEditorPages(editor);
                    }
                }
            }
            catch
            {
                // Failures leave the remaining sub-devices to be processed by the caller's loop.
                return;
            }
        }

        private delegate void UpdateIoChannelsDelegate(int projectHandle, System.Guid objectGuid, LList<CdsIoChannel> ioChannelsOld, LList<CdsIoChannel> ioChannelsNew, DeviceManagerWebView2Wrapper webBrowser);

        /// <summary>
        /// Wraps the lambda passed to InvokeInPrimaryThread when timing messages are posted.
        /// </summary>
        private delegate void VoidDelegate();
    }
}
