/*
 * Supplies a connector editor for module, sub-bus and port connectors: the factory scores each
 * device and connector pair, and the editor it builds forwards Reload and Save to its single page.
 * The editor creates that page once in its constructor and passes itself in, so Pages, Reload and
 * Save all reach the same page instance for the editor's lifetime.
 */
using System;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.DeviceEditor;



namespace Galvitec.DeviceManager
{

    [TypeGuid("{89A15045-FCB5-44DB-B894-AD8271F1F53E}")]
    public class ModuleConnectorEditorFactory : IConnectorEditorFactory
    {
        public IConnectorEditor Create(IDeviceObject deviceObject, IConnector connector, HideParameterDelegate paramFilter)
        {
            // The device object, connector and filter are ignored, and ConnectorId and
            // ConnectorEditorFrame stay at their defaults until they are assigned through the
            // properties.
            return new ModuleConnectorEditor();
        }
        /// <summary>
        /// Returns 1000 only when all four checks pass: the device ID prefix or exact ID, one of
        /// the three module types, the child role and one of the three interfaces; otherwise it
        /// returns -1.
        /// </summary>
        public int GetMatch(IDeviceObject deviceObject, IConnector connector)
        {
    
            // Both ID comparisons use the trimmed ID, so leading or trailing spaces do not prevent
            // a match; only the first check is a prefix test, and every other comparison here is
            // an exact equality.
            if(deviceObject.DeviceIdentification.Id.Trim().StartsWith(Constants.VENDORID_TELSAREL) || deviceObject.DeviceIdentification.Id.Trim() == "0000 FFFF")
                if (deviceObject.DeviceIdentification.Type == Constants.MODULE_TYPE ||
                    deviceObject.DeviceIdentification.Type == Constants.IOSUBBUS_TYPE ||
                    deviceObject.DeviceIdentification.Type == Constants.IOSUBBUSPORT_TYPE)
                    if (connector.ConnectorRole == ConnectorRole.Child)
                        if (connector.Interface == "IoModuleInterface" || connector.Interface == "SlioSubBusInterface" || connector.Interface == "IoLinkPortInterface" )
                            return 1000;
            return -1;
        }
    }

    public class ModuleConnectorEditor : IConnectorEditor
    {
        private readonly ModuleConnectorEditorPage _editorPage;

        public ModuleConnectorEditor()
        {
            _editorPage = new ModuleConnectorEditorPage(this);
        }

        public bool HideGenericEditor => true;

        public int ConnectorId { get; set; }

        public IConnectorEditorFrame ConnectorEditorFrame { get; set; }

        public IEditorPage[] Pages
        {
            get
            {
                // A new one-element array is built on each get, so a caller that alters the
                // returned array cannot replace the editor's page.
                return new IEditorPage[]
                {
                    _editorPage
                };
            }
        }

        public bool SkipReloadEditor
        {
            get { return true; }
        }

        public bool SkipReload
        {
            get { return false; }
        }

        public HideParameterDelegate GetParameterFilter()
        {
            // The paramFilter given to the factory is not kept, so the editor offers no parameter
            // filter.
            return null;
        }

        public void Reload()
        {
            _editorPage.Reload();
        }

        public void Save(bool bCommit)
        {
            _editorPage.Save(bCommit);
        }
    }
}
