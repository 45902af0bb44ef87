/*
 * Links the system bus editor page's web view to the project. Scripts run in the page return the
 * device setup, project text and configuration as JSON, which is stored on the system bus device
 * and pushed to connector editor pages and the device's web view.
 * HandleDeviceManagerProjectModified refreshes the sync task and then calls
 * UpdateProjectInSystemBusDevice. While that update runs, a flag makes both methods return at
 * once, and both swallow any exception.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

using _3S.CoDeSys.Core;

namespace Galvitec.DeviceManager
{
    public class SystemBusWebView2Wrapper : AbstractWebView2Wrapper
    {
        private readonly SystemBusDetailsConnectorEditorPage _editorPage;

        public SystemBusWebView2Wrapper(int projectHandle, Guid systemBusGuid, SystemBusDetailsConnectorEditorPage editorPage)
            : base(projectHandle, systemBusGuid)
        {
            _editorPage = editorPage;
        }

        protected override Control ParentControl => _editorPage.WebView2ParentControl;

        protected override IDeviceManagerErrorPage ErrorPage => _editorPage;

        /// <summary>
        /// Fixed id here and fixed name below, the same for every instance regardless of the
        /// project.
        /// </summary>
        protected override string GetDeviceIdForShow()
        {
            return "0001";
        }

        protected override string GetDeviceName()
        {
            return "System_Bus";
        }

        public override async Task HandleDeviceManagerProjectModified()
        {
            // Does nothing until the page's project has loaded, or while
            // UpdateProjectInSystemBusDevice is running.
            if (!_deviceManagerProjectLoaded || _inUpdateProjectInSystemBusDevice)
            {
                return;
            }

            try
            {
                _inHandleDeviceManagerProjectModified = true;

                string code = string.Empty;
                // The console line is prepended only when the web view menu option is on, so it
                // runs in the same script as the call.
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    code += "console.log('CODESYS: Handle project modified');";
                }

                string zoneSymbolValue = await _webBrowser.ExecuteScriptAsync(code + "DeviceManagerProvider.getDeviceSetup().then();");
                // ExecuteScriptAsync returns the result as JSON text, "null" when there is no
                // value. Blank or "null" skips the task update, but the project update below still
                // runs.
                if (!string.IsNullOrWhiteSpace(zoneSymbolValue) && zoneSymbolValue != "null")
                {
                    CdsDeviceSetup deviceSetup = GetDeviceSetup(zoneSymbolValue);
                    if (deviceSetup != null)
                    {
                        HandleDeviceManagerProjectModifiedUpdateTaskConfig(deviceSetup.TaskManagement);
                    }
                }

                await UpdateProjectInSystemBusDevice(false, true);
            }
            catch
            {
                return;
            }
            finally
            {
                _inHandleDeviceManagerProjectModified = false;
            }
        }

        private void HandleDeviceManagerProjectModifiedUpdateTaskConfig(DeviceManagerTaskManagement taskManagement)
        {
            // The returned sync task guid is kept for UpdateProjectInSystemBusDevice, which passes
            // it on when storing the project.
            _syncTaskGuid = UpdateSyncTask(taskManagement);
        }

        public override async Task UpdateProjectInSystemBusDevice(bool updateTaskConfig, bool includeEditors)
        {
            // The pending flag is cleared before the guards, so it is reset even when the call
            // returns early.
            _updateProjectInSystemBusDevicePending = false;

            if (_inUpdateProjectInSystemBusDevice)
            {
                return;
            }

            // Runs only for the primary project, and only when it is the project this wrapper was
            // created for.
            if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != _projectHandle)
            {
                return;
            }

            try
            {
                _inUpdateProjectInSystemBusDevice = true;

                string zoneSymbolValue = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getProject().then();");
                if (!string.IsNullOrWhiteSpace(zoneSymbolValue) && zoneSymbolValue != "null")
                {
                    JsonPromiseObjectStringReturn getProject = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(zoneSymbolValue);

                    string project = getProject.__zone_symbol__value;
                    if (!string.IsNullOrWhiteSpace(project))
                    {
                        // The CRC over the UTF-8 bytes detects changes, so unchanged projects are
                        // not stored again.
                        byte[] projectBytes = System.Text.Encoding.UTF8.GetBytes(project);

                        CRCSum crcSum = new CRCSum();
                        uint projectCrc = crcSum.CRC32Finish(projectBytes, projectBytes.Length);
                        // The CRC is recorded before the writes below, so if one of them throws,
                        // the same project text is not written again until it changes.
                        if (projectCrc != _projectCrc)
                        {
                            _projectCrc = projectCrc;

                            string config = string.Empty;
                            // The configuration is fetched only for system bus devices that
                            // support the newer deploy data; otherwise an empty config is stored.
                            if (SystemBusDataHelper.SupportsNewDeployData(_projectHandle, _systemBusGuid))
                            {
                                string zoneSymbolValueConfig = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getConfiguration().then();");
                                if (!string.IsNullOrWhiteSpace(zoneSymbolValueConfig) && zoneSymbolValueConfig != "null")
                                {
                                    getProject = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(zoneSymbolValueConfig);
                                    config = getProject.__zone_symbol__value;
                                }
                            }

                            SystemBusDataHelper.UpdateProject(_projectHandle, _systemBusGuid, project, config, _syncTaskGuid);

                            EditorsHelper.UpdateProjectInConnectorEditorPages(_projectHandle, _systemBusGuid, _systemBusGuid, project, null);

                            await APEnvironment.DevicesChangeHandler.GetWebView2(_projectHandle, _systemBusGuid).SetProject(project, null);
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                _inUpdateProjectInSystemBusDevice = false;
            }
        }

    }
}
