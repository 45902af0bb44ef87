/*
 * An editor page adapter for a system bus connector that delegates most of its members to a
 * SystemBusConnectorEditorPageControl created in the constructor. IsHidden, IsOnline, Save and the
 * error label calls pass straight through to that control. The test dump methods instead look up a
 * WebView2 wrapper through APEnvironment.DevicesChangeHandler, keyed by the project handle and
 * object GUID of the frame's associated device object. Disposal first removes the WebView2 control
 * and then disposes the page control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using _3S.CoDeSys;
using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.DeviceIdentification;
using Newtonsoft.Json;

namespace Galvitec.DeviceManager
{
    public partial class SystemBusConnectorEditorPage : IDisposable, IEditorPage, IEditorPageAppearance3, IEditorPageAppearance2, IEditorPageAppearance, IVisibleEditor, IDeviceManagerErrorPage, IDeviceManagerEditorTestAdapter
    {
        #region Fields

        private readonly SystemBusConnectorEditor _editor;
        /// <summary>
        /// Created once per page, returned as the page's Control, and disposed together with the
        /// page.
        /// </summary>
        private readonly SystemBusConnectorEditorPageControl _editorPageControl;

        #endregion

        #region .ctor
        public SystemBusConnectorEditorPage(SystemBusConnectorEditor editor)
        {
            _editor = editor;
            _editorPageControl = new SystemBusConnectorEditorPageControl(editor);
        }

        #endregion

        #region IEditorPage

        public string PageName => Properties.Resources.DeviceManagerConnectorEditorPageName;

        public Icon Icon => null;

        /// <summary>
        /// The same instance is returned on every get, so the host always shows one control.
        /// </summary>
        public Control Control => _editorPageControl;

        public string PageIdentifier => "GalvitecDeviceManagerEditorPage";

        #endregion

        #region IVisibleEditor

        /// <summary>
        /// No state is kept here; the flag lives in the page control.
        /// </summary>
        public bool IsHidden
        {
            get => _editorPageControl.IsHidden;
            set => _editorPageControl.IsHidden = value;
        }

        #endregion

        #region IEditorPageAppearance2

        /// <summary>
        /// A new empty list on each get, so nothing is excluded from online mode.
        /// </summary>
        public IList<Control> OnlineModeExcludeList => new _3S.CoDeSys.Utilities.LList<Control>();

        public bool IsOnline 
        {
            get => _editorPageControl.IsOnline;
            set => _editorPageControl.IsOnline = value; 
        }

        public bool HasOnlineMode => true;

        #endregion

        #region IDisposable

        /// <summary>
        /// Calls Dispose(true) and then suppresses finalization, so cleanup runs through the
        /// override below.
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Runs before the page control is disposed, and on every call whatever the value of
            // disposing.
            _editorPageControl.RemoveWebView2Control();
            _editorPageControl.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        #region Public methods

        public void Save(bool bCommit)
        {
            _editorPageControl.Save(bCommit);
        }
        #endregion

        #region IDeviceManagerErrorPage

        public void AddErrorLabel(string error)
        {
            _editorPageControl.AddErrorLabel(error);
        }

        public void RemoveErrorLabel()
        {
            _editorPageControl.RemoveErrorLabel();
        }

        #endregion

        #region IDeviceManagerEditorTestAdapter

        public void DumpDeviceManagerProject(string filePath)
        {
            // The wrapper is looked up again on each dump call rather than cached, keyed by this
            // device's project handle and GUID.
            var config = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            var webView2 = APEnvironment.DevicesChangeHandler.GetWebView2(config.MetaObject.ProjectHandle, config.MetaObject.ObjectGuid);
            webView2.DumpDeviceManagerProject(filePath);
        }

        public void DumpDeviceManagerConfiguration(string filePath)
        {
            var config = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            var webView2 = APEnvironment.DevicesChangeHandler.GetWebView2(config.MetaObject.ProjectHandle, config.MetaObject.ObjectGuid);
            webView2.DumpDeviceManagerConfiguration(filePath);
        }

        public void DumpDeviceManagerDeviceSetup(string filePath)
        {
            var config = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            var webView2 = APEnvironment.DevicesChangeHandler.GetWebView2(config.MetaObject.ProjectHandle, config.MetaObject.ObjectGuid);
            webView2.DumpDeviceManagerDeviceSetup(filePath);
        }

        public void DumpDeviceManagerDevice(string filePath)
        {
            var config = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            var webView2 = APEnvironment.DevicesChangeHandler.GetWebView2(config.MetaObject.ProjectHandle, config.MetaObject.ObjectGuid);
            webView2.DumpDeviceManagerDevice(filePath);
        }

        public void DumpDeviceManagerCustomItem(string filePath)
        {
            var config = _editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            // Writes the custom item from the device object through SystemBusDataHelper, without
            // using any WebView2.
            SystemBusDataHelper.DumpDeviceManagerCustomItem(config, filePath);
        }

        #endregion
    }
}
