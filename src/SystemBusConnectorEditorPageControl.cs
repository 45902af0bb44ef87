/*
 * Hosts a device's WebView2 browser inside a panel and can show an error label on the page. The
 * browser comes from the wrapper that the devices change handler returns for the project handle
 * and object GUID of the editor frame's associated device, and the same key is used to pass on the
 * online flag. The control attaches its ViewClosing handler while its window handle exists and
 * takes the browser back out of the panel when its own editor frame closes; Reload only re-adds
 * the browser.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Projects;
using _3S.CoDeSys.Core.Utilities;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.DeviceObject;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// UI element for the Slio module connector editor page
    /// </summary>
    public partial class SystemBusConnectorEditorPageControl : UserControl
    {

        public SystemBusConnectorEditorPageControl(SystemBusConnectorEditor editor)
        {
            InitializeComponent();
            _editor = editor;
        }

        public SystemBusConnectorEditor Editor => _editor;

        public bool IsHidden
        {
            set
            {
                if (_isHidden != value)
                {
                    _isHidden = value;
                }
            }
            get => _isHidden;

        }

        public bool IsOnline
        {
            set
            {
                if (_isOnline != value)
                {
                    _isOnline = value;
                    // Only a changed value reaches the wrapper, which is looked up by the device's
                    // project handle and object GUID in the same way as in AddWebView2Control.
                    IDeviceObject deviceObject = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
                    APEnvironment.DevicesChangeHandler.GetWebView2(deviceObject.MetaObject.ProjectHandle, deviceObject.MetaObject.ObjectGuid).IsOnline = value;
                }
            }

            get => _isOnline;

        }


        /// <summary>
        /// Adds the WebView2 control for the associated device object to the page
        /// </summary>
        public void AddWebView2Control()
        {
            IDeviceObject deviceObject = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            DeviceManagerWebView2Wrapper wv2 = APEnvironment.DevicesChangeHandler.GetWebView2(deviceObject.MetaObject.ProjectHandle, deviceObject.MetaObject.ObjectGuid);

            // The Contains check keeps repeated Reload calls from adding the browser twice; if the
            // browser already sits in another container, adding it here moves it, since a WinForms
            // control has only one parent.
            if (!_panelWebView2.Controls.Contains(wv2.WebBrowser))
                _panelWebView2.Controls.Add(wv2.WebBrowser);
        }

        /// <summary>
        /// Removes the WebView2 control for the associated device object from the page
        /// </summary>
        public void RemoveWebView2Control()
        {
            // The match is found first and removed after the loop, because changing Controls while
            // enumerating it throws; only the first WebView2 is removed. Dispose calls this before
            // base disposal so the browser leaves the panel before the panel's children are
            // disposed.
            Control webView2 = null;
            foreach (Control control in _panelWebView2.Controls)
            {
                if (control is Microsoft.Web.WebView2.WinForms.WebView2)
                {
                    webView2 = control;
                    break;
                }
            }
            if (webView2 != null)
            {
                _panelWebView2.Controls.Remove(webView2);
            }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnHandleDestroyed ties the ViewClosing handler to
        /// the handle's lifetime, so a recreated handle subscribes again without doubling the
        /// handler.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            // Event binden
            base.OnHandleCreated(e);
            ((IFrame4)APEnvironment.Engine.Frame).ViewClosing += OnViewClosing;

        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Event-Binden aufheben
            base.OnHandleDestroyed(e);
            ((IFrame4)APEnvironment.Engine.Frame).ViewClosing -= OnViewClosing;
        }

        /// <summary>
        /// Closing any other view leaves the browser in place; only this editor's own frame
        /// triggers the removal.
        /// </summary>
        private void OnViewClosing(object sender, _3S.CoDeSys.Core.Views.ViewCancelEventArgs e)
        {
            // Editor wird geschlossen: WebView2-Control von der Seite entfernen
            if (e.View == _editor.ConnectorEditorFrame)
            {
                RemoveWebView2Control();
            }
        }

        /// <summary>
        /// Adds a label with the specified text to the page
        /// </summary>
        public void AddErrorLabel(string error)
        {

            // A label that is already on the page is kept unchanged, so a second error's text is
            // not shown until RemoveErrorLabel has run.
            if (_errorLabel == null)
            {
                _errorLabel = new Label
                {
                    Text = error,
                    BorderStyle = BorderStyle.FixedSingle,
                    AutoEllipsis = true,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Height = 32,
                    Dock = DockStyle.Top,
                    ForeColor = System.Drawing.Color.FromArgb(159, 96, 0),
                    BackColor = System.Drawing.Color.FromArgb(254, 239, 179)
                };

                Controls.Add(_errorLabel);
            }
        }

        /// <summary>
        /// Removes the label with the error text if it exists
        /// </summary>
        public void RemoveErrorLabel()
        {
            if (_errorLabel != null)
            {
                Controls.Remove(_errorLabel);
                // Disposing the label and setting it to null lets the next AddErrorLabel create a
                // fresh label with the new text.
                _errorLabel.Dispose();
                _errorLabel = null;
            }
        }


        /// <summary>
        /// Reloads the input information for the slio module
        /// </summary>
        public void Reload()
        {
            // Reloading only ensures that the browser is in the panel; it does not refresh the
            // page content.
            AddWebView2Control();
        }

        /// <summary>
        /// Saves the new modules to the connector
        /// </summary>
        public void Save(bool bCommit)
        {
 
        }

        #region fields and properties

        private Label _errorLabel;
        private bool _isHidden;
        private bool _isOnline;
        private readonly SystemBusConnectorEditor _editor;

        #endregion


    }
}
