/*
 * Connector editor shown for the system bus connector, replacing the generic editor with two
 * pages, an overview and a details page. Each page is built with a reference back to this editor.
 * Reload and Save are forwarded to both pages in that order.
 */
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Online;
using _3S.CoDeSys.Core.Components;

using _3S.CoDeSys.Utilities;


namespace Galvitec.DeviceManager
{
    public class SystemBusConnectorEditor : ICustomBaseDeviceEditor2, ICustomBaseDeviceEditor, IConnectorEditor
    {
        private readonly SystemBusConnectorEditorPage _overviewEditorPage;
        private readonly SystemBusDetailsConnectorEditorPage _detailsEditorPage;

        public SystemBusConnectorEditor()
        {
            _overviewEditorPage  = new SystemBusConnectorEditorPage(this);
            _detailsEditorPage   = new SystemBusDetailsConnectorEditorPage(this);
        }

        public SystemBusConnectorEditorPage OverviewEditorPage { get { return _overviewEditorPage; } }
        public SystemBusDetailsConnectorEditorPage DetailsEditorPage { get { return _detailsEditorPage; } }


        /// <summary>
        /// Reloads are skipped except while the devices change handler reports a system bus device
        /// update in progress.
        /// </summary>
        public bool SkipReload
        {
            get { return !APEnvironment.DevicesChangeHandler.InUpdateSystemBusDevice; }
        }
        
        public bool SkipReloadEditor
        {
            get { return true; }
        }

        public int ConnectorId { get; set; }
        public IConnectorEditorFrame ConnectorEditorFrame { get; set; }
        public bool HideGenericEditor
        {
            get { return true; }
        }

        /// <summary>
        /// A new array is returned on each call; the overview page always comes first.
        /// </summary>
        public IEditorPage[] Pages
        {
            get { return new IEditorPage[] {_overviewEditorPage, _detailsEditorPage }; }
        }

        /// <summary>
        /// Returning null applies no parameter filter.
        /// </summary>
        public HideParameterDelegate GetParameterFilter()
        {
            return null;
        }

        public void Reload()
        {
            _overviewEditorPage.Reload();
            _detailsEditorPage.Reload();
        }

        /// <summary>
        /// Passes the commit flag unchanged to the overview page first, then the details page.
        /// </summary>
        public void Save(bool bCommit)
        {
            _overviewEditorPage.Save(bCommit);
            _detailsEditorPage.Save(bCommit);
        }
    }
}
