/*
 * Acts as the editor page that hosts a device's web view for a system bus connector, handing
 * display work to its page control and reloading that control whenever something it depends on
 * changes. Init adds the web view and starts listening to login options, and Close stops
 * listening. Reload hooks the device's web view wrapper and the first generic input page, clears
 * the error label and refreshes the control. Web view initialization, GUI message changes and
 * login option changes each trigger another control reload, and Apply on the input page triggers a
 * non-committing save, while the editing, clipboard, undo and search members are inert.
 */
using System;
using System.Windows.Forms;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Utilities;
using _3S.CoDeSys.Core.Views;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.DeviceEditor;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Device editor page which is associated to the device editor and provides the simple input view
    /// </summary>
    public partial class SystemBusConnectorEditorPage : UserControl, IEditorPage
    {

        public Control UIControl => _editorPageControl;

        public void Init()
        {
            // The web view is placed first; Reload later calls the same add, which does nothing if
            // the browser is already in the panel.
            _editorPageControl.AddWebView2Control(); 
            SetDisplayFilter(null);
            // Close removes this handler, so Init and Close must be called in pairs to keep a
            // single subscription on the accessor.
            APEnvironment.LoginOptionsAccessor.PropertyChanged += LoginOptionsAccessor_PropertyChanged;
        }


        public void Close()
        {
            APEnvironment.LoginOptionsAccessor.PropertyChanged -= LoginOptionsAccessor_PropertyChanged;
        }


        public void Reload()
        {

            // WebView2-Instanz laden und ggf. PropertyChanged-Event binden
            IDeviceObject deviceObj = _editorPageControl.Editor.ConnectorEditorFrame.GetAssociatedDeviceObject(false);
            // Without an associated device object no web view handler is attached, but the
            // input-page wiring and the control reload still run.
            if (deviceObj != null)
            {
                // The lookup, like those in the page control, takes only the project handle and
                // device GUID; the content GUID of the editor's object is not part of the key.
                Guid assignedContentGuid = _editorPageControl.Editor.ConnectorEditorFrame.GetMonikaObject().ObjectGuid;
                DeviceManagerWebView2Wrapper wv2 = APEnvironment.DevicesChangeHandler.GetWebView2(deviceObj.MetaObject.ProjectHandle, deviceObj.MetaObject.ObjectGuid);
                wv2.PropertyChanged += Wv2_PropertyChanged;
            }
            // Only the first input page is wired, and the direct cast throws InvalidCastException
            // if that page does not implement IGenericEditorPage.
            if (_editorPageControl.Editor.ConnectorEditorFrame.InputPages != null && _editorPageControl.Editor.ConnectorEditorFrame.InputPages.Length > 0)
            {
                ((IGenericEditorPage)_editorPageControl.Editor.ConnectorEditorFrame.InputPages[0]).Apply += EditorPage_Apply;
            }
            // Clears any error label from an earlier load before the control re-adds the browser.
            _editorPageControl.RemoveErrorLabel();

            _editorPageControl.Reload();
        }

        /// <summary>
        /// Changed login options reload the page, as a newly initialized web view does.
        /// </summary>
        private void LoginOptionsAccessor_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _editorPageControl.Reload();
        }

        private void Wv2_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The wrapper raises other property names too, but only initialization and GUI message
            // changes cause a reload.
            if (e.PropertyName == "IsInitialized" || e.PropertyName == "GuiMessages")
                 _editorPageControl.Reload();
        }


        private void EditorPage_Apply(object sender, EventArgs e)
        {
            // Apply on the input page saves without committing, because Save receives false.
            Save(false);
        }

        public virtual bool SetDisplayFilter(string filterString)
        {
            return false;
        }

        /// <summary>
        /// Every member from here through ReplaceAll returns false or does nothing, and the undo
        /// and redo info getters set both outputs to null, so the page offers no clipboard, undo or
        /// search actions of its own.
        /// </summary>
        public virtual bool CanCopy()
        {
            return false;
        }

        public virtual bool CanPaste()
        {
            return false;
        }

        public virtual bool CanCut()
        {
            return false;
        }

        public virtual bool CanDelete()
        {
            return false;
        }

        public virtual bool CanSelectAll()
        {
            return false;
        }

        public virtual bool Cut()
        {
            return false;
        }

        public virtual bool Copy()
        {
            return false;
        }

        public virtual bool Paste()
        {
            return false;
        }

        public virtual bool Delete()
        {
            return false;
        }

        public virtual void SelectAll()
        {
        }

        public virtual bool CanUndo()
        {
            return false;
        }

        public virtual bool CanRedo()
        {
            return false;
        }

        public virtual bool Undo()
        {
            return false;
        }

        public virtual bool Redo()
        {
            return false;
        }

        public virtual void GetUndoInfo(out string undoTitle, out string description)
        {
            undoTitle = null;
            description = null;
        }

        public virtual void GetRedoInfo(out string redoTitle, out string description)
        {
            redoTitle = null;
            description = null;
        }

        public virtual bool Find()
        {
            return false;
        }

        public virtual bool FindReplace()
        {
            return false;
        }

        public virtual bool FindNext(string searchValue, bool matchCase, bool searchUp)
        {
            return false;
        }

        public virtual bool Replace(string searchValue, string searchReplaceValue, bool matchCase, bool searchUp)
        {
            return false;
        }

        public virtual bool ReplaceAll(string searchValue, string searchReplaceValue, bool matchCase)
        {
            return false;
        }

    }
}
