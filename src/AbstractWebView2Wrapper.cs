/*
 * Hosts a local web device manager page in a WebView2 control and keeps it in step with the
 * CODESYS system bus device identified by a project handle and object guid. ReloadBrowserAsync
 * builds a fresh browser and starts navigation to the page. A successful navigation triggers
 * InitializeDeviceManager, which wires the page to the DeviceManagerConsumer host object, loads
 * the stored project, seeds controller and tasks when none was stored, and then queues
 * ShowDeviceManager, which marks the wrapper initialized. After that, the Set methods and the
 * module add, move and delete methods push changes into the page as script calls; the Set methods
 * return early without a browser, and three of them skip unchanged input by CRC or id. A 20 ms UI
 * timer polls the consumer's ProjectModified flag and routes page edits to the overridable
 * HandleDeviceManagerProjectModified hook.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;
using Galvitec.DeviceManager.Properties;

namespace Galvitec.DeviceManager
{
    public abstract class AbstractWebView2Wrapper
    {
        /// <summary>
        /// Handle of the CODESYS project that owns the system bus device; passed to the helper
        /// lookups together with _systemBusGuid.
        /// </summary>
        protected readonly int _projectHandle;
        /// <summary>
        /// Object guid of the system bus device this wrapper mirrors; with _projectHandle it
        /// identifies the device to the data, task and setup helpers and to DevicesChangeHandler.
        /// </summary>
        protected readonly Guid _systemBusGuid;
        /// <summary>
        /// Replaced, not reused, by ReloadBrowserAsync and null until the first reload; the
        /// initialization and Set methods return early while it is null.
        /// </summary>
        protected WebView2 _webBrowser;
        /// <summary>
        /// Host object exposed to the page; OnTimerTick polls its ProjectModified flag, and its
        /// IgnoreProjectModified flag is raised while controller or task data is pushed.
        /// </summary>
        protected DeviceManagerConsumer _deviceManagerConsumer;

        /// <summary>
        /// Backing list for Messages; SetProject appends timing lines to the list of the wrapper
        /// passed as its second argument, which need not be this one.
        /// </summary>
        protected LList<string> _messages;

        /// <summary>
        /// False while SetProject is pushing a project and after a push that threw; true once the
        /// push has completed.
        /// </summary>
        protected bool _deviceManagerProjectLoaded;
        /// <summary>
        /// While true, OnTimerTick leaves ProjectModified set and raises
        /// _cancelHandleDeviceManagerProjectModified instead of dispatching another handler call.
        /// </summary>
        protected bool _inHandleDeviceManagerProjectModified;
        /// <summary>
        /// Raised by OnTimerTick when a new page edit arrives during handling, and cleared before
        /// each new dispatch.
        /// </summary>
        protected bool _cancelHandleDeviceManagerProjectModified;
        /// <summary>
        /// Reset to false by OnTimerTick before each dispatch of
        /// HandleDeviceManagerProjectModified.
        /// </summary>
        protected bool _handleDeviceManagerProjectModifiedCancelled = false;
        /// <summary>
        /// Set by the module add, move and delete methods during a compound action, in place of an
        /// immediate UpdateProjectInSystemBusDevice call.
        /// </summary>
        protected bool _updateProjectInSystemBusDevicePending;
        protected bool _inUpdateProjectInSystemBusDevice;
        /// <summary>
        /// Set while SetProject pushes a changed project so OnTimerTick treats the next
        /// ProjectModified as the echo of that push; cleared by that tick or by ShowDeviceManager.
        /// </summary>
        protected bool _inSetProject;

        /// <summary>
        /// CRC-32 of the last project sent to the page; reset to 0 by InitializeDeviceManager so
        /// the stored project is sent again.
        /// </summary>
        protected uint _projectCrc;
        /// <summary>
        /// CRC of the last announced task configuration; restored from stored system bus data on
        /// initialization and compared in SetTaskConfiguration together with _ioAppGuid.
        /// </summary>
        protected uint _taskConfigCrc;
        protected Guid _ioAppGuid;
        /// <summary>
        /// Sync task guid read from the stored system bus data during initialization.
        /// </summary>
        protected Guid _syncTaskGuid;

        /// <summary>
        /// Controller id last sent by SetController; set to empty on initialization so any
        /// non-empty id is sent again.
        /// </summary>
        private string _deviceId;
        /// <summary>
        /// Per-instance WebView2 user data folder, a fresh temporary folder on each reload and
        /// deleted by DeleteTemporaryFiles.
        /// </summary>
        private string _userDataFolder;
        /// <summary>
        /// False from the start of each reload until ShowDeviceManager finishes; gates SetMode from
        /// IsOnline and the Handle*Set hooks.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Read by ShowDeviceManager and SetMode to choose live state when online and edit state
        /// otherwise.
        /// </summary>
        private bool _isOnline;

        /// <summary>
        /// When true, the page folder is also mapped to the device-manager virtual host, and the
        /// mode switches add enable or disable device communication calls.
        /// </summary>
        protected bool _enableDeviceCommunication = false;

        /// <summary>
        /// A WinForms timer, so its ticks run on the UI thread; it is disposed only from
        /// OnTimerTick.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;

        /// <summary>
        /// Raised with "IsInitialized" once ShowDeviceManager has initialized the tool.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Optional page on which ReloadBrowserAsync shows or clears its load error label; a null
        /// value skips both.
        /// </summary>
        protected abstract IDeviceManagerErrorPage ErrorPage { get; }
        /// <summary>
        /// Device id passed to the page's show call; an empty result shows without an argument.
        /// </summary>
        protected abstract string GetDeviceIdForShow();
        /// <summary>
        /// Device name used in Messages lines and to fetch this device from the page in
        /// DumpDeviceManagerDevice.
        /// </summary>
        protected abstract string GetDeviceName();

        /// <summary>
        /// Returns the list itself, so other wrappers' SetProject calls can append to it;
        /// SetProject checks it for null before use.
        /// </summary>
        public LList<string> Messages
        {
            get
            {
                return _messages;
            }
        }

        /// <summary>
        /// The consumer is created before the timer starts because every tick reads it; the timer
        /// runs from construction on, before any browser exists.
        /// </summary>
        protected AbstractWebView2Wrapper(int projectHandle, Guid systemBusGuid)
        {
            _projectHandle = projectHandle;
            _systemBusGuid = systemBusGuid;
            _deviceManagerConsumer = new DeviceManagerConsumer(projectHandle, systemBusGuid);

            _timer = new System.Windows.Forms.Timer { Interval = 20 };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        /// <summary>
        /// The returned instance changes on every reload.
        /// </summary>
        public WebView2 WebBrowser
        {
            get
            {
                return this._webBrowser;
            }
        }

        /// <summary>
        /// Tells callers whether the last project push completed.
        /// </summary>
        public bool DeviceManagerProjectLoaded
        {
            get { return _deviceManagerProjectLoaded; }
        }

        /// <summary>
        /// A change before initialization is only stored, because ShowDeviceManager applies
        /// _isOnline itself; after it, SetMode is started without being awaited.
        /// </summary>
        public bool IsOnline
        {
            get
            {
                return _isOnline;
            }
            set
            {
                if (_isOnline != value)
                {
                    _isOnline = value;
                    if (_isInitialized)
                    {
                        SetMode();
                    }
                }
            }
        }

        /// <summary>
        /// Container for the browser; with the default null the browser is created but not
        /// attached, and both the add and the remove are skipped.
        /// </summary>
        protected virtual Control ParentControl
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Parameterless delegate used to hand lambdas to InvokeInPrimaryThread.
        /// </summary>
        private delegate void VoidDelegate();

        private static string ToScriptString(string value)
        {
            return JsonConvert.SerializeObject(value ?? string.Empty, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
        }

        /// <summary>
        /// Dispatched by OnTimerTick on the primary thread when the page reports an edit.
        /// </summary>
        public virtual async Task HandleDeviceManagerProjectModified()
        {
            // Nothing to do: overridden if desired.
        }

        /// <summary>
        /// Called by SetController after it sends a changed id, but only once the wrapper is
        /// initialized.
        /// </summary>
        public virtual async Task HandleControllerSet()
        {
            // Nothing to do: overridden if desired.
        }

        /// <summary>
        /// Called by SetTaskConfiguration with the new CRC and IoApp guid after announcing, again
        /// only once the wrapper is initialized.
        /// </summary>
        public virtual async Task HandleTaskConfigurationSet(uint taskConfigCrc, Guid guidIoApp)
        {
            // Nothing to do: overridden if desired.
        }

        /// <summary>
        /// Started by the module add, move and delete methods with (false, true) outside compound
        /// actions.
        /// </summary>
        public virtual async Task UpdateProjectInSystemBusDevice(bool updateTaskConfig, bool includeEditors)
        {
            // Nothing to do: overridden if desired.
        }

        /// <summary>
        /// Maps a task management setting to a task guid: only Sync mode with a task configuration
        /// looks up the named task, and every other case, including null input, passes Guid.Empty
        /// on.
        /// </summary>
        public Guid UpdateSyncTask(DeviceManagerTaskManagement taskManagement)
        {
            Guid syncTaskGuid = Guid.Empty;
            if (taskManagement != null && taskManagement.operationMode == DeviceManagerTaskManagementOperationMode.Sync && taskManagement.taskConfig != null)
            {
                syncTaskGuid = TasksHelper.GetTask(_projectHandle, _systemBusGuid, taskManagement.taskConfig.name);
            }

            return UpdateSyncTask(syncTaskGuid);
        }

        /// <summary>
        /// Delegates to the wrapper that DevicesChangeHandler holds for this project and system bus
        /// device; virtual, so a subclass may replace the delegation.
        /// </summary>
        public virtual Guid UpdateSyncTask(Guid syncTaskGuid)
        {
            return APEnvironment.DevicesChangeHandler.GetWebView2(_projectHandle, _systemBusGuid).UpdateSyncTask(syncTaskGuid);
        }

        /// <summary>
        /// Awaiting this covers only teardown, creation and the start of navigation; initialization
        /// continues later in OnWebBrowserNavigationCompleted.
        /// </summary>
        public async Task ReloadBrowserAsync()
        {
            // Get error page and remove error label in case of a WebView2 not working like expected. This provides
            // the possibility to show a proper error message to the user instead showing no error and a not working Device Manager.
            IDeviceManagerErrorPage errorPage = this.ErrorPage;
            try
            {
                // Cleared first so IsOnline changes and the Handle*Set hooks wait until the new
                // page has been shown.
                _isInitialized = false;

                if (_webBrowser != null)
                {
                    ParentControl?.Controls.Remove(this._webBrowser);

                    // Handlers are detached before Dispose so events from the old instance no
                    // longer reach this wrapper.
                    if (_webBrowser.CoreWebView2 != null)
                    {
                        _webBrowser.CoreWebView2.NavigationCompleted -= OnWebBrowserNavigationCompleted;
                        _webBrowser.CoreWebView2.ProcessFailed -= OnWebBrowserProcessFailed;
                    }

                    _webBrowser.Dispose();
                }

                // Runs after Dispose and before _userDataFolder is overwritten, so the previous
                // folder is the one deleted.
                DeleteTemporaryFiles();

                errorPage?.RemoveErrorLabel();

                // A new GUID-named folder keeps each browser instance's profile apart from earlier
                // ones.
                _userDataFolder = ((IEngine8)APEnvironment.Engine).TemporaryFileService.GetTempFolder(Guid.NewGuid().ToString());

                CoreWebView2CreationProperties creationProperties = new CoreWebView2CreationProperties();
                // Null folder and language leave the choice to the installed runtime and its
                // defaults.
                creationProperties.BrowserExecutableFolder = null;
                creationProperties.Language = null;
                creationProperties.UserDataFolder = _userDataFolder;

                _webBrowser = new WebView2()
                {
                    Name = "_webBrowser",
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    CreationProperties = creationProperties,
                    DefaultBackgroundColor = System.Drawing.Color.White,
                    TabIndex = 1,
                    ZoomFactor = 1D,
                    Size = new Size(100, 100),
                    Source = new Uri("about:blank")
                };

                ParentControl?.Controls.Add(this._webBrowser);

                // CoreWebView2 is null until this completes, so every settings, mapping and event
                // call below must come after it.
                await _webBrowser.EnsureCoreWebView2Async(null);

                // Locked down by default; the ShowDeviceManagerWebView2Menu switch below turns the
                // context menu, dev tools, status bar, zoom and accelerator keys back on.
                _webBrowser.CoreWebView2.Settings.IsScriptEnabled = true;
                _webBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webBrowser.CoreWebView2.Settings.IsZoomControlEnabled = false;
                _webBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    _webBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                    _webBrowser.CoreWebView2.Settings.AreDevToolsEnabled = true;
                    _webBrowser.CoreWebView2.Settings.IsStatusBarEnabled = true;
                    _webBrowser.CoreWebView2.Settings.IsZoomControlEnabled = true;
                    _webBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
                }

                // Navigate uses a file URL in both cases; the mapping additionally serves the same
                // folder under the device-manager host name.
                if (_enableDeviceCommunication)
                {
                    _webBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping("device-manager", ComponentManager.Singleton.RootFolder + "\\device-manager", CoreWebView2HostResourceAccessKind.Allow);
                }

                // Add interface to system bus project
                _webBrowser.CoreWebView2.AddHostObjectToScript("DeviceManagerConsumer", _deviceManagerConsumer);

                // Attached before Navigate so the completion of the page load is not missed.
                _webBrowser.CoreWebView2.NavigationCompleted += OnWebBrowserNavigationCompleted;
                _webBrowser.CoreWebView2.ProcessFailed += OnWebBrowserProcessFailed;

                // Registers a filter for XMLHttpRequest traffic to any URI.
                _webBrowser.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.XmlHttpRequest);

                // The page is expected in a device-manager folder inside the component root
                // folder.
                _webBrowser.CoreWebView2.Navigate("file:///" + ComponentManager.Singleton.RootFolder + "\\device-manager\\index.html");
            }
            catch
            {
                // Any failure while building or configuring the browser is reported only through
                // the error page; nothing is rethrown.
                errorPage?.AddErrorLabel(Resources.ErrorLoadDeviceManager);
            }
        }

        /// <summary>
        /// Failed navigations are ignored; on success, initialization is queued on the primary
        /// thread, and the lambda drops the returned task, so this handler finishes before
        /// initialization does.
        /// </summary>
        private void OnWebBrowserNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                APEnvironment.Engine.InvokeInPrimaryThread(new VoidDelegate(() =>
                {
                    InitializeDeviceManager();
                }), null, true);
            }
        }

        private void OnWebBrowserProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
        }

        private async Task InitializeDeviceManager()
        {
            if (_webBrowser == null)
            {
                return;
            }

            try
            {
                // Clearing the cached CRC and id makes SetProject and SetController below send
                // values even when they match what the previous page had.
                _projectCrc = 0;
                _deviceId = string.Empty;

                // initialise runs first; the next three lines route the page's setDeviceData,
                // setProjectModified and notifyError calls to the host object added in
                // ReloadBrowserAsync.
                await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.initialise();");
                await _webBrowser.ExecuteScriptAsync("window.DeviceManagerConsumer.setDeviceData = window.chrome.webview.hostObjects.DeviceManagerConsumer.setDeviceData;");
                await _webBrowser.ExecuteScriptAsync("window.DeviceManagerConsumer.setProjectModified = window.chrome.webview.hostObjects.DeviceManagerConsumer.setProjectModified;");
                await _webBrowser.ExecuteScriptAsync("window.DeviceManagerConsumer.notifyError = window.chrome.webview.hostObjects.DeviceManagerConsumer.notifyError;");

                // Also restores the last task CRC, IoApp guid and sync task guid, so
                // SetTaskConfiguration below skips a configuration that matches the stored one.
                SystemBusDataHelper.GetProject(_projectHandle, _systemBusGuid, out string project, out string originalProject, out _taskConfigCrc, out _ioAppGuid, out _syncTaskGuid);
                // Passing null as the wrapper means no Messages lines are written for this load.
                await SetProject(project, null);

                IMetaObject systemBusDeviceMo = APEnvironment.ObjectMgr.GetObjectToRead(_projectHandle, _systemBusGuid);
                IDeviceObject systemBusDevice = (IDeviceObject)systemBusDeviceMo.Object;
                // The controller id comes from the system bus device's parent object.
                IDeviceObject parentHostDevice = (IDeviceObject)(APEnvironment.ObjectMgr.GetObjectToRead(_projectHandle, systemBusDeviceMo.ParentObjectGuid).Object);
                // Seeding happens only when the stored project is empty or whitespace; a stored
                // project is just loaded.
                if (string.IsNullOrWhiteSpace(project))
                {
                    // No device manager part was deployed (new device or IoApp not existing in device manager part). Initialize device manager
                    await SetController(parentHostDevice.DeviceIdentification.Id);

                    if (TasksHelper.SupportsTaskSyncronization(systemBusDevice))
                    {
                        await SetTaskConfiguration();
                    }

                    // Reads back the project the page built from controller and tasks;
                    // ExecuteScriptAsync returns JSON text, and "null" stands for a null or
                    // undefined result.
                    string result = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getProject().then();");
                    if (!string.IsNullOrWhiteSpace(result) && result != "null")
                    {
                        // The JSON of the returned promise object carries the text in its
                        // __zone_symbol__value member.
                        JsonPromiseObjectStringReturn jsonResult = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(result);
                        string projectNew = jsonResult.__zone_symbol__value;
                        if (!string.IsNullOrWhiteSpace(projectNew))
                        {
                            string configNew = null;
                            // The configuration is fetched only when the device supports the newer
                            // deploy data; otherwise null is stored with the project.
                            if (SystemBusDataHelper.SupportsNewDeployData(_projectHandle, _systemBusGuid))
                            {
                                result = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getConfiguration().then();");
                                if (!string.IsNullOrWhiteSpace(result) && result != "null")
                                {
                                    jsonResult = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(result);
                                    configNew = jsonResult.__zone_symbol__value;
                                }
                            }
                            SystemBusDataHelper.UpdateProject(_projectHandle, _systemBusGuid, projectNew, configNew, 0, Guid.Empty, Guid.Empty);
                        }
                    }
                }

                // Reached only if nothing above threw; ShowDeviceManager is then queued on the
                // primary thread, and its task is not awaited.
                _deviceManagerProjectLoaded = true;
                APEnvironment.Engine.InvokeInPrimaryThread(new VoidDelegate(() =>
                {
                    ShowDeviceManager();
                }), null, true);
            }
            catch
            {
                // A failure ends initialization silently without queuing ShowDeviceManager, so
                // _isInitialized stays false and IsOnline changes are only stored.
                return;
            }
        }

        /// <summary>
        /// Same as SetProject; webBrowser only selects where timing messages go.
        /// </summary>
        public async Task UpdateProject(string project, AbstractWebView2Wrapper webBrowser)
        {
            await SetProject(project, webBrowser);
        }

        public async Task SetProject(string project, AbstractWebView2Wrapper webBrowser)
        {
            if (_webBrowser == null)
            {
                return;
            }

            // Cleared before the push so DeviceManagerProjectLoaded reads false while the page
            // loads; an exception leaves it false.
            _deviceManagerProjectLoaded = false;
            try
            {
                // The CRC is taken over UTF-8 bytes, so projects that differ only in non-ASCII
                // characters still give different CRCs and are resent.
                byte[] byteValue = Encoding.UTF8.GetBytes(project);
                CRCSum crcSum = new CRCSum();
                uint projectCrc = crcSum.CRC32Finish(byteValue, byteValue.Length);
                // A non-empty project whose CRC matches the last one sent is skipped; an empty
                // project is always sent, as a setProject call with no argument.
                if (string.IsNullOrWhiteSpace(project) || projectCrc != _projectCrc)
                {
                    _projectCrc = projectCrc;

                    _inSetProject = true;

                    // Add Messages lines for each DM instance
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && webBrowser != null && webBrowser.Messages != null)
                    {
                        // The type test distinguishes the shared global instance from a per-device
                        // editor in the message text.
                        if (this is DeviceManagerWebView2Wrapper)
                        {
                            webBrowser.Messages.Add($"      - Set Device Manager project in global instance CRC {projectCrc}");
                        }
                        else
                        {
                            string deviceName = GetDeviceName();
                            webBrowser.Messages.Add($"      - Set Device Manager project in editor for device {deviceName} CRC {projectCrc}");
                        }
                    }

                    string log = string.Empty;
                    // Console logging is added only when the WebView2 menu option is on; the log
                    // text is prepended to the same script, here and in the methods below.
                    if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                    {
                        log = $"console.log('CODESYS: Set Device Manager project CRC {projectCrc}');";
                    }

                    if (!string.IsNullOrWhiteSpace(project))
                    {
                        await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.setProject({ToScriptString(project)});");
                    }
                    else
                    {
                        await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.setProject();");
                    }

                    // Waits until the page's device setup matches the project's module tree, or
                    // until the retries run out.
                    await WaitForDeviceManagerProjectLoadFinished();
                }

                _deviceManagerProjectLoaded = true;
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Polls at most 20 times with 100 ms pauses, so a setup that never matches costs at least
        /// 2 seconds; it returns on the first match and reports no timeout. Thread.Sleep plus
        /// Application.DoEvents keeps the UI thread pumping messages during the wait.
        /// </summary>
        private async Task WaitForDeviceManagerProjectLoadFinished()
        {
            if (_webBrowser == null)
            {
                return;
            }

            CdsDeviceSetup codesysDeviceSetup = new CdsDeviceSetup(_projectHandle, _systemBusGuid);
            // With no module devices on the CODESYS side there is nothing to compare, so it
            // returns at once.
            if (codesysDeviceSetup.ModuleDevices.Count > 0)
            {
                for (int iRetry = 0; iRetry < 20; iRetry++)
                {
                    try
                    {
                        // Every 0.1 seconds check the device setup of device manager project
                        string result = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getDeviceSetup().then();");
                        if (!string.IsNullOrWhiteSpace(result) && result != "null")
                        {
                            CdsDeviceSetup jsDeviceSetup = GetDeviceSetup(result);
                            if (jsDeviceSetup != null)
                            {
                                if (CompareDeviceSetup(codesysDeviceSetup, jsDeviceSetup))
                                {
                                    return;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A failing script or parse uses up one try, and the finally block still
                        // sleeps.
                        continue;
                    }
                    finally
                    {
                        Thread.Sleep(100);
                        Application.DoEvents();
                    }
                }
            }
        }

        /// <summary>
        /// Tries the first result shape and, on any exception, the second; an exception from the
        /// second reaches the caller, and a null value in either shape gives null.
        /// </summary>
        protected static CdsDeviceSetup GetDeviceSetup(string getDeviceSetupResult)
        {
            CdsDeviceSetup deviceSetup = null;
            try
            {
                DeviceManagerDeviceSetup1 deviceSetup1 = JsonConvert.DeserializeObject<JsonPromiseObjectDeviceSetupReturn>(getDeviceSetupResult).__zone_symbol__value;
                if (deviceSetup1 != null)
                {
                    deviceSetup = new CdsDeviceSetup(deviceSetup1);
                }
            }
            catch
            {
                DeviceManagerDeviceSetup2 deviceSetup2 = JsonConvert.DeserializeObject<JsonPromiseObjectDeviceSetupReturn2>(getDeviceSetupResult).__zone_symbol__value;
                if (deviceSetup2 != null)
                {
                    deviceSetup = new CdsDeviceSetup(deviceSetup2);
                }
            }
            return deviceSetup;
        }

        /// <summary>
        /// Compares only the shape: module counts, then child counts recursively, position by
        /// position, never ids or names. For example, two modules with 1 and 2 children match any
        /// setup whose two modules have 1 and 2 children, but not 2 and 1.
        /// </summary>
        private static bool CompareDeviceSetup(CdsDeviceSetup codesysDeviceSetup, CdsDeviceSetup deviceManagerDeviceSetup)
        {
            if (codesysDeviceSetup.ModuleDevices.Count != deviceManagerDeviceSetup.ModuleDevices.Count)
            {
                return false;
            }

            for (int i = 0; i < codesysDeviceSetup.ModuleDevices.Count; i++)
            {
                if (!CompareDeviceSetup(codesysDeviceSetup.ModuleDevices[i], deviceManagerDeviceSetup.ModuleDevices[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recursion ends at devices without children, which always match each other.
        /// </summary>
        private static bool CompareDeviceSetup(CdsDeviceReference codesysDevice, CdsDeviceReference deviceManagerDevice)
        {
            if (codesysDevice.Children.Count != deviceManagerDevice.Children.Count)
            {
                return false;
            }

            for (int i = 0; i < codesysDevice.Children.Count; i++)
            {
                if (!CompareDeviceSetup(codesysDevice.Children[i], deviceManagerDevice.Children[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private async Task ShowDeviceManager()
        {
            if (_webBrowser == null)
            {
                return;
            }

            try
            {
                // A non-empty id is quoted for the script; an empty, whitespace or null id is
                // inserted as is, so show is called without an argument.
                string deviceId = GetDeviceIdForShow();
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    deviceId = ToScriptString(deviceId);
                }

                if (_isOnline)
                {
                    string log = string.Empty;
                    if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                    {
                        log = "console.log('CODESYS: Enable live state');";
                    }

                    if (_enableDeviceCommunication)
                    {
                        // The mode scripts mirror SetMode, with the show call placed in front.
                        await _webBrowser.ExecuteScriptAsync(log + "DeviceManagerProvider.show(" + deviceId + ").then(DeviceManagerProvider.enableDeviceCommunication('https://localhost:4200').then(DeviceManagerProvider.enableLiveState()));");
                    }
                    else
                    {
                        await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.show({deviceId}).then(DeviceManagerProvider.enableLiveState());");
                    }
                }
                else
                {
                    string log = string.Empty;
                    if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                    {
                        log = "console.log('CODESYS: Enable edit state');";
                    }

                    if (_enableDeviceCommunication)
                    {
                        await _webBrowser.ExecuteScriptAsync(log + "DeviceManagerProvider.show(" + deviceId + ").then(DeviceManagerProvider.disableDeviceCommunication().then(DeviceManagerProvider.enableEditState()));");
                    }
                    else
                    {
                        await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.show({deviceId}).then(DeviceManagerProvider.enableEditState());");
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                // Runs even when show fails, so the wrapper is marked initialized and listeners
                // get IsInitialized; _inSetProject is cleared here in case no ProjectModified echo
                // arrived.
                _isInitialized = true;
                _inSetProject = false;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsInitialized"));
            }
        }

        public async Task SetController(string deviceId)
        {
            if (_webBrowser == null)
            {
                return;
            }

            // Nothing is sent when the id equals the last one sent.
            if (_deviceId == deviceId)
            {
                return;
            }

            try
            {
                // Raised for the script and the hook, and lowered in finally even on failure.
                _deviceManagerConsumer.IgnoreProjectModified = true;

                // Recorded before the script runs.
                _deviceId = deviceId;

                string log = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    log = $"console.log('CODESYS: Set controller');";
                }

                await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.setController({ToScriptString(deviceId)});");

                // During initialization _isInitialized is still false, so the hook is skipped for
                // the seeding call.
                if (_isInitialized)
                {
                    await HandleControllerSet();
                }
            }
            catch
            {
                return;
            }
            finally
            {
                _deviceManagerConsumer.IgnoreProjectModified = false;
            }
        }

        /// <summary>
        /// Switches only the state, without show, and unlike SetProject, SetController and
        /// SetTaskConfiguration it sends on every call.
        /// </summary>
        public async Task SetMode()
        {
            if (_webBrowser == null)
            {
                return;
            }

            try
            {
                if (_isOnline)
                {
                    string log = string.Empty;
                    if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                    {
                        log = "console.log('CODESYS: Enable live state');";
                    }

                    if (_enableDeviceCommunication)
                    {
                        await _webBrowser.ExecuteScriptAsync(log + "DeviceManagerProvider.enableDeviceCommunication('https://localhost:4200').then(DeviceManagerProvider.enableLiveState());");
                    }
                    else
                    {
                        await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.enableLiveState();");
                    }
                }
                else
                {
                    string log = string.Empty;
                    if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                    {
                        log = "console.log('CODESYS: Enable edit state');";
                    }

                    if (_enableDeviceCommunication)
                    {
                        await _webBrowser.ExecuteScriptAsync(log + "DeviceManagerProvider.disableDeviceCommunication().then(DeviceManagerProvider.enableEditState());");
                    }
                    else
                    {
                        await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.enableEditState();");
                    }
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Builds the script text for the current tasks from the project and sends it through the
        /// overload, which decides whether it is new.
        /// </summary>
        public async Task SetTaskConfiguration()
        {
            if (_webBrowser == null)
            {
                return;
            }

            string taskConfig = TasksHelper.GetTaskConfigurationString(_projectHandle, _systemBusGuid, out Guid guidIoApp);
            await SetTaskConfiguration(taskConfig, guidIoApp);
        }

        public async Task SetTaskConfiguration(string taskConfig, Guid guidIoApp)
        {
            if (_webBrowser == null)
            {
                return;
            }

            // Don't set same task configuration again
            CRCSum crcSum = new CRCSum();
            // Hashed as UTF-16 bytes via Encoding.Unicode.
            byte[] byteValue = Encoding.Unicode.GetBytes(taskConfig);
            uint taskConfigCrc = crcSum.CRC32Finish(byteValue, byteValue.Length);
            // Both the CRC and the IoApp guid must match to skip; the same text with a changed
            // guid is announced again.
            if (_taskConfigCrc == taskConfigCrc && _ioAppGuid == guidIoApp)
            {
                return;
            }

            try
            {
                _deviceManagerConsumer.IgnoreProjectModified = true;

                // Cached before the script runs.
                _taskConfigCrc = taskConfigCrc;
                _ioAppGuid = guidIoApp;

                string log = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    log = "console.log('CODESYS: Announce tasks');";
                }

                // The configuration text runs as script in front of the call, and the call passes
                // a variable named tasks, which must exist when the combined script runs.
                await _webBrowser.ExecuteScriptAsync(log + taskConfig + "DeviceManagerProvider.announceTasks(tasks);");
                if (_isInitialized)
                {
                    await HandleTaskConfigurationSet(taskConfigCrc, guidIoApp);
                }
            }
            catch
            {
                return;
            }
            finally
            {
                _deviceManagerConsumer.IgnoreProjectModified = false;
            }
        }

        /// <summary>
        /// Adds setupEntry to the page before the device named beforeDeviceName, with both passed
        /// as quoted string literals.
        /// </summary>
        public async Task PasteSystemBusModule(string setupEntry, string beforeDeviceName)
        {
            try
            {
                string log = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    log = "console.log('CODESYS: Add device');";
                }

                await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.addDevice({ToScriptString(setupEntry)}, {ToScriptString(beforeDeviceName)});");

                // Inside a compound action the system bus update is deferred by setting the
                // pending flag; otherwise it starts at once.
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
                return;
            }
        }

        /// <summary>
        /// A move is sent as two separate scripts: a delete by name, then an add of setupEntry
        /// before beforeDeviceName.
        /// </summary>
        public async Task MoveSystemBusModule(string name, string setupEntry, string beforeDeviceName)
        {
            try
            {
                string log = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    log = "console.log('CODESYS: Delete device');";
                }

                await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.deleteDevice(" + ToScriptString(name) + ");");

                // The log prefix is reassigned only when logging is on; otherwise it stays empty
                // from above.
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    log = "console.log('CODESYS: Add device');";
                }

                await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.addDevice({ToScriptString(setupEntry)}, {ToScriptString(beforeDeviceName)});");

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
                return;
            }
        }

        public async Task RemoveSystemBusModule(IDeviceObject moduleDevice)
        {
            try
            {
                // The page knows the module by its module data name; the object name is used only
                // when that lookup fails.
                if (!ModuleDataHelper.GetIdAndName(moduleDevice, out _, out string name))
                {
                    name = moduleDevice.MetaObject.Name;
                }

                string log = string.Empty;
                if (APEnvironment.DevicesChangeHandler.ShowDeviceManagerWebView2Menu)
                {
                    log = "console.log('CODESYS: Delete device');";
                }

                await _webBrowser.ExecuteScriptAsync(log + $"DeviceManagerProvider.deleteDevice({ToScriptString(name)});");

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
                return;
            }
        }

        /// <summary>
        /// Page edits are picked up by polling, at most once per 20 ms tick.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            // A disposed browser that ReloadBrowserAsync did not replace means the wrapper was
            // discarded, so its timer is released.
            if (_webBrowser != null && _webBrowser.IsDisposed)
            {
                _timer.Dispose();
                return;
            }

            if (_deviceManagerConsumer.ProjectModified)
            {
                // The first edit after a project push is taken as that push's echo and dropped,
                // together with the flag.
                if (_inSetProject)
                {
                    _deviceManagerConsumer.ProjectModified = false;
                    _inSetProject = false;
                    return;
                }

                // ProjectModified stays set, so the edit is dispatched on a later tick after the
                // handling flag is cleared.
                if (_inHandleDeviceManagerProjectModified)
                {
                    _cancelHandleDeviceManagerProjectModified = true;
                    return;
                }

                // Flags are reset before dispatch so an edit arriving during the handler is caught
                // on a later tick.
                _deviceManagerConsumer.ProjectModified = false;
                _cancelHandleDeviceManagerProjectModified = false;
                _handleDeviceManagerProjectModifiedCancelled = false;
                // Dispatched on the primary thread without awaiting; the returned task is dropped.
                APEnvironment.Engine.InvokeInPrimaryThread(new VoidDelegate(() =>
                {
                    HandleDeviceManagerProjectModified();
                }), null, true);
            }
        }

        /// <summary>
        /// Deletes the user data folder recursively; any exception is swallowed, and
        /// _userDataFolder keeps its value.
        /// </summary>
        public void DeleteTemporaryFiles()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(this._userDataFolder) && Directory.Exists(this._userDataFolder))
                {
                    Directory.Delete(this._userDataFolder, true);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// The dump methods read from the page and write with AuthFile.WriteAllText; any exception,
        /// including one from a null browser, is swallowed.
        /// </summary>
        public async Task DumpDeviceManagerProject(string filePath)
        {
            try
            {
                string result = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getProject().then();");
                JsonPromiseObjectStringReturn jsonResult = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(result);
                string project = jsonResult.__zone_symbol__value;
                AuthFile.WriteAllText(filePath, project);
            }
            catch
            {
            }
        }

        public async Task DumpDeviceManagerConfiguration(string filePath)
        {
            try
            {
                string result = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getConfiguration().then();");
                JsonPromiseObjectStringReturn jsonResult = JsonConvert.DeserializeObject<JsonPromiseObjectStringReturn>(result);
                string configuration = jsonResult.__zone_symbol__value;
                AuthFile.WriteAllText(filePath, configuration);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the setup re-serialized from whichever result shape parses, so members outside
        /// that typed shape are dropped.
        /// </summary>
        public async Task DumpDeviceManagerDeviceSetup(string filePath)
        {
            try
            {
                string result = await _webBrowser.ExecuteScriptAsync("DeviceManagerProvider.getDeviceSetup().then();");
                string deviceSetup = string.Empty;
                try
                {
                    JsonPromiseObjectDeviceSetupReturn jsonResult = JsonConvert.DeserializeObject<JsonPromiseObjectDeviceSetupReturn>(result);
                    deviceSetup = JsonConvert.SerializeObject(jsonResult.__zone_symbol__value);
                }
                catch
                {
                    JsonPromiseObjectDeviceSetupReturn2 jsonResult = JsonConvert.DeserializeObject<JsonPromiseObjectDeviceSetupReturn2>(result);
                    deviceSetup = JsonConvert.SerializeObject(jsonResult.__zone_symbol__value);
                }
                AuthFile.WriteAllText(filePath, deviceSetup);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extracts the device text by hand and relies on __zone_symbol__value being the last
        /// member of the result. For a result like {"__zone_symbol__value":"{\"a\":1}"}, the search
        /// lands on the key's closing quote. The trims then strip ", :, the opening quote, the
        /// final } and the closing quote, leaving {\"a\":1}, and unescaping gives {"a":1}.
        /// </summary>
        public async Task DumpDeviceManagerDevice(string filePath)
        {
            try
            {
                string deviceName = GetDeviceName();
                string result = await _webBrowser.ExecuteScriptAsync($"DeviceManagerProvider.getDevice({ToScriptString(deviceName)}).then();");
                int indexResultPos = result.IndexOf("__zone_symbol__value");
                int deviceStartFirstParen = result.IndexOf('"', indexResultPos);
                string device = result.Substring(deviceStartFirstParen);
                device = device.Trim().TrimStart('"').Trim().TrimStart(':').Trim().TrimStart('"').Trim().TrimEnd('}').Trim().TrimEnd('"').Trim();
                device = device.Replace("\\\"", "\"");
                device = device.Replace('\'', '\'');
                AuthFile.WriteAllText(filePath, device);
            }
            catch
            {
            }
        }
    }
}
