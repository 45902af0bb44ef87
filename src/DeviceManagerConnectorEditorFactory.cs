/*
 * Supplies the custom connector editor for one kind of device: the host asks GetMatch how well
 * this factory fits a device and connector, and on a positive score calls Create. The match
 * requires all four checks to pass at once, and Create then always returns a new system bus
 * editor.
 */
using System;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.Core;

namespace Galvitec.DeviceManager
{
    [TypeGuid("{C68ECC52-50AE-4339-8AEA-758F1AC2AAC8}")]
    public class DeviceManagerConnectorEditorFactory : IConnectorEditorFactory
    {
        public IConnectorEditor Create(IDeviceObject deviceObject, IConnector connector, HideParameterDelegate paramFilter)
        {
            return new SystemBusConnectorEditor(); //only used on system bus connector
        }

        /// <summary>
        /// Returns 1000 only when the vendor id, trimmed of surrounding whitespace, starts with the
        /// vendor constant, the device type is the system bus type, and the connector is a parent
        /// connector with interface "IoModuleInterface"; otherwise -1.
        /// </summary>
        public int GetMatch(IDeviceObject deviceObject, IConnector connector)
        {
            if(deviceObject.DeviceIdentification.Id.Trim().StartsWith(Constants.VENDORID_TELSAREL) && deviceObject.DeviceIdentification.Type == Constants.SYSTEMBUS_TYPE && connector.ConnectorRole == ConnectorRole.Parent && connector.Interface=="IoModuleInterface")
            {
                return 1000;
            }
            return -1;
        }
    }
}
