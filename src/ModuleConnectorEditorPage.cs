/*
 * A WinForms user control that serves as a device editor page for one module device and hosts a
 * WebView2-based view of it. When its window handle is created, it resolves the module's device
 * object and that object's parent system bus, builds the browser wrapper over both, and starts
 * loading. When the handle is destroyed, it deletes the wrapper's temporary files. The project,
 * controller, task and module methods forward to that wrapper and do nothing while it is still
 * null. The online state is held in a field so a value set before the handle exists is applied
 * once the wrapper is built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using _3S.CoDeSys;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.DeviceIdentification;
using _3S.CoDeSys.DeviceObject;
using Newtonsoft.Json;

namespace Galvitec.DeviceManager
{
    public class ModuleConnectorEditorPage : UserControl, IEditorPage, IEditorPageAppearance3, IEditorPageAppearance2, IEditorPageAppearance, IVisibleEditor, IDeviceManagerEditorPage, IDeviceManagerErrorPage, IDeviceManagerEditorTestAdapter
    {
        /// <summary>
        /// Supplies ConnectorEditorFrame, which is used to find the associated device object when
        /// the handle is created and when custom items are dumped.
        /// </summary>
        private readonly ModuleConnectorEditor _editor;
        /// <summary>
        /// Assigned only in OnHandleCreated and null before that, which is why the forwarding
        /// methods check it first.
        /// </summary>
        private ModuleWebView2Wrapper _webBrowser;
        private Label _errorLabel;
        private IContainer components;
        private Panel _panelWebView2;
        private bool _isHidden;
        /// <summary>
        /// Mirrors the online state so it survives until the wrapper exists.
        /// </summary>
        private bool _isOnline;

        public ModuleConnectorEditorPage(ModuleConnectorEditor editor)
        {
            InitializeComponent();
            _editor = editor;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The module's project handle and object GUID come from this device object and are
            // used for both the bus lookup and the wrapper.
            var config = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            var parentBus = ObjectsHelper.GetParentSystemBus(config.MetaObject.ProjectHandle, config.MetaObject.ObjectGuid);
            // The wrapper receives the project handle, the parent bus GUID, the module GUID and
            // this page itself.
            _webBrowser = new ModuleWebView2Wrapper(config.MetaObject.ProjectHandle, parentBus.MetaObject.ObjectGuid, config.MetaObject.ObjectGuid, this);
            _webBrowser.ReloadBrowserAsync();
            // Applies an IsOnline value that was set before the handle existed, since the setter
            // could not forward it then.
            _webBrowser.IsOnline = _isOnline;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The null check covers a handle that is destroyed before the wrapper was assigned.
            _webBrowser?.DeleteTemporaryFiles();
            base.OnHandleDestroyed(e);
        }

        #region Properties

        /// <summary>
        /// The panel built in InitializeComponent, exposed as the parent control for the WebView2.
        /// </summary>
        public Control WebView2ParentControl => _panelWebView2;

        public ModuleConnectorEditor Editor => _editor;
        
        public new string PageName => Properties.Resources.ModuleConnectorEditorPageName;

        public Icon Icon => null;

        public new Control Control => this;

        public new string PageIdentifier => "GalvitecDeviceManagerModuleEditorPage";

        public bool IsHidden 
        { 
            get => _isHidden;
            set
            {
                // The setter only stores the flag and has no other effect on this control.
                if (_isHidden != value)
                {
                    _isHidden = value;
                }
            }
        }

        /// <summary>
        /// Each get builds a new empty list, so no control is excluded from online mode and changes
        /// to the returned list are not kept.
        /// </summary>
        public IList<Control> OnlineModeExcludeList => new _3S.CoDeSys.Utilities.LList<Control>();

        public bool IsOnline 
        { 
            get => _isOnline;
            set
            {
                // Forwards only on a real change; with no wrapper yet, the value waits in the
                // field until OnHandleCreated.
                if (_isOnline != value)
                {
                    _isOnline = value;
                    if (_webBrowser != null)
                    {
                        _webBrowser.IsOnline = value;
                    }
                }
            }
        }

        public bool HasOnlineMode => true;
        #endregion

        public void Reload()
        {
        }

        public void Save(bool bCommit)
        {
        }

        /// <summary>
        /// Completes without doing anything while the wrapper is null, as do the other forwarding
        /// methods below.
        /// </summary>
        public async Task UpdateProject(string project, AbstractWebView2Wrapper webBrowser)
        {
            if (_webBrowser != null)
            {
                await _webBrowser.UpdateProject(project, webBrowser);
            }
        }
        
        public async Task SetProject(string project)
        {
            if (_webBrowser != null)
            {
                await _webBrowser.SetProject(project, null);
            }
        }

        public async Task SetController(string deviceId)
        {
            if (_webBrowser != null)
            {
                await _webBrowser.SetController(deviceId);
            }
        }

        public async Task SetTaskConfiguration(string taskConfig, Guid guidIoApp)
        {
            if (_webBrowser != null)
            {
                await _webBrowser.SetTaskConfiguration(taskConfig, guidIoApp);
            }
        }

        public async Task PasteSystemBusModule(string setupEntry, string beforeDeviceName)
        {
            if (_webBrowser != null)
            {
                await _webBrowser.PasteSystemBusModule(setupEntry, beforeDeviceName);
            }
        }

        public async Task RemoveSystemBusModule(IDeviceObject moduleDevice)
        {
            if (_webBrowser != null)
            {
                await _webBrowser.RemoveSystemBusModule(moduleDevice);
            }
        }

        #region IDeviceManagerErrorPage
        /// <summary>
        /// Only the first call creates the label, so later calls keep the first message until
        /// RemoveErrorLabel is called.
        /// </summary>
        public void AddErrorLabel(string error)
        {
            if (_errorLabel == null)
            {
                // A fixed 32-pixel banner docked at the top; AutoEllipsis cuts off text that does
                // not fit.
                _errorLabel = new Label
                {
                    Text = error,
                    BorderStyle = BorderStyle.FixedSingle,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Height = 32,
                    Dock = DockStyle.Top,
                    ForeColor = Color.FromArgb(159, 96, 0),
                    BackColor = Color.FromArgb(254, 239, 179),
                };
                Controls.Add(_errorLabel);
            }
        }

        public void RemoveErrorLabel()
        {
            if (_errorLabel != null)
            {
                Controls.Remove(_errorLabel);
                // Clearing the field lets the next AddErrorLabel create a new banner with a new
                // message.
                _errorLabel = null;
            }
        }
        #endregion

        #region IDeviceManagerEditorTestAdpater

        /// <summary>
        /// The wrapper is used without a null check, so these dumps require the handle to have been
        /// created first.
        /// </summary>
        public void DumpDeviceManagerProject(string filePath)
        {
            _webBrowser.DumpDeviceManagerProject(filePath);
        }

        public void DumpDeviceManagerConfiguration(string filePath)
        {
            _webBrowser.DumpDeviceManagerConfiguration(filePath);
        }

        public void DumpDeviceManagerDeviceSetup(string filePath)
        {
            _webBrowser.DumpDeviceManagerDeviceSetup(filePath);
        }

        public void DumpDeviceManagerDevice(string filePath)
        {
            _webBrowser.DumpDeviceManagerDevice(filePath);
        }

        public void DumpDeviceManagerCustomItem(string filePath)
        {
            // Reads the device object directly, so this dump does not depend on the wrapper.
            var moduleDevice = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            ModuleDataHelper.DumpDeviceManagerCustomItem(moduleDevice, filePath);
        }

        #endregion

        #region private methods

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when called from Dispose() and the container
            // exists.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the panel's size and placement come from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModuleConnectorEditorPage));
            this._panelWebView2 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // _panelWebView2
            // 
            resources.ApplyResources(this._panelWebView2, "_panelWebView2");
            this._panelWebView2.Name = "_panelWebView2";
            // 
            // ModuleConnectorEditorPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._panelWebView2);
            this.Name = "ModuleEditorPage";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
