/*
 * Stores module identity as XML inside a device custom item named "DeviceManager", with Id, Name
 * and optionally SetupEntry elements, and mirrors a module's name, numeric id and version into
 * host parameters on one of its connectors. It also builds a tree of child devices ordered by
 * child index. Overloads taking a project handle and GUID fetch the object through
 * APEnvironment.ObjectMgr and delegate to the IDeviceObject overloads. Update overloads take a
 * modifiable copy and write it back with SetObject in a finally block. Readers swallow XML errors
 * and report failure through their bool result.
 */
namespace Galvitec.DeviceManager
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Xml;
    using _3S.CoDeSys.Core.Device;
    using _3S.CoDeSys.Core.Objects;
    using _3S.CoDeSys.DeviceObject;
    using _3S.CoDeSys.Utilities;

    public static class ModuleDataHelper
    {
        #region children devices

        /// <summary>
        /// Recurses depth-first, so each returned CdsDeviceObject already carries its own sorted
        /// children, and a device with no sub-objects yields an empty list. Entries are keyed by
        /// GetChildIndex, so the result follows the device's child order rather than the
        /// enumeration order of SubObjectGuids.
        /// </summary>
        public static LList<CdsDeviceObject> GetChildDevicesSorted(int projectHandle, Guid deviceGuid)
        {
            var device = (IDeviceObject)APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, deviceGuid).Object;
            // The cast throws InvalidCastException if the device object does not implement
            // IOrderedSubObjects.
            var suborderedDevice = (IOrderedSubObjects)device;

            LSortedList<int, CdsDeviceObject> cdsModulesSorted = new();
            foreach (var subObjectGuid in device.MetaObject.SubObjectGuids)
            {
                var metaObject = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, subObjectGuid);
                // If there is no usable DeviceManager item, the display name falls back to the
                // object name. The id keeps whatever the reader produced. For a partial item such
                // as <DeviceManager><Id>7</Id></DeviceManager>, id stays "7" while the name comes
                // from the meta object.
                if (!GetIdAndName(projectHandle, subObjectGuid, out var id, out var name))
                {
                    name = metaObject.Name;
                }
                var childDevices = GetChildDevicesSorted(projectHandle, subObjectGuid);
                var childIndex = suborderedDevice.GetChildIndex(subObjectGuid);
                cdsModulesSorted.Add(
                    childIndex,
                    new CdsDeviceObject(subObjectGuid, metaObject.Name, name, id, childDevices));
            }

            // Values come out in ascending child-index order.
            return cdsModulesSorted.Values.ToLList();
        }

        #endregion

        #region id and name

        public static bool GetIdAndName(int projectHandle, Guid moduleGuid, out string id, out string name)
        {
            // Objects that are not devices give empty strings and false, the same as a device
            // without the item.
            if (APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, moduleGuid).Object is IDeviceObject moduleDevice)
            {
                return GetIdAndName(moduleDevice, out id, out name);
            }

            id = string.Empty;
            name = string.Empty;
            return false;
        }

        /// <summary>
        /// Only the first DeviceManager item that parses produces a result. If LoadXml throws, the
        /// empty catch moves on to any later item with the same name. Elements are looked up as
        /// direct children of whatever root element the XML has. When only one of Id and Name is
        /// present, the result is false, but the found value is still returned and the other is
        /// null.
        /// </summary>
        public static bool GetIdAndName(IDeviceObject device, out string id, out string name)
        {
            foreach (ICustomItem customData in device.CustomItems)
            {
                if (customData.Name == "DeviceManager")
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    try
                    {
                        xmlDoc.LoadXml(customData.Data);
                        XmlNode idNode = xmlDoc.DocumentElement["Id"];
                        id = idNode?.InnerText;
                        XmlNode nameNode = xmlDoc.DocumentElement["Name"];
                        name = nameNode?.InnerText;
                        return idNode != null && nameNode != null;
                    }
                    catch
                    {
                    }
                }
            }

            id = string.Empty;
            name = string.Empty;
            return false;
        }

        /// <summary>
        /// Requires only SetupEntry. An item written by UpdateIdAndName has no SetupEntry element,
        /// so it gives false with setupEntry null.
        /// </summary>
        public static bool GetSetupEntry(IDeviceObject device, out string setupEntry)
        {
            foreach (ICustomItem customData in device.CustomItems)
            {
                if (customData.Name == "DeviceManager")
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    try
                    {
                        xmlDoc.LoadXml(customData.Data);
                        XmlNode setupEntryNode = xmlDoc.DocumentElement["SetupEntry"];
                        setupEntry = setupEntryNode?.InnerText;
                        return setupEntryNode != null;
                    }
                    catch
                    {
                    }
                }
            }

            setupEntry = string.Empty;
            return false;
        }

        public static bool GetIdAndNameAndSetupEntry(int projectHandle, Guid moduleGuid, out string id, out string name, out string setupEntry)
        {
            if (APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, moduleGuid).Object is IDeviceObject moduleDevice)
            {
                return GetIdAndNameAndSetupEntry(moduleDevice, out id, out name, out setupEntry);
            }

            id = string.Empty;
            name = string.Empty;
            setupEntry = string.Empty;
            return false;
        }

        /// <summary>
        /// Succeeds only when all three elements exist. Otherwise the found values are still
        /// returned and missing ones are null.
        /// </summary>
        public static bool GetIdAndNameAndSetupEntry(IDeviceObject device, out string id, out string name, out string setupEntry)
        {
            foreach (ICustomItem customData in device.CustomItems)
            {
                if (customData.Name == "DeviceManager")
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    try
                    {
                        xmlDoc.LoadXml(customData.Data);
                        XmlNode idNode = xmlDoc.DocumentElement["Id"];
                        id = idNode?.InnerText;
                        XmlNode nameNode = xmlDoc.DocumentElement["Name"];
                        name = nameNode?.InnerText;
                        XmlNode setupEntryNode = xmlDoc.DocumentElement["SetupEntry"];
                        setupEntry = setupEntryNode?.InnerText;
                        return idNode != null && nameNode != null && setupEntryNode != null;
                    }
                    catch
                    {
                    }
                }
            }

            id = string.Empty;
            name = string.Empty;
            setupEntry = string.Empty;
            return false;
        }

        public static void UpdateIdAndName(int projectHandle, Guid moduleGuid, string id, string name)
        {
            // Compares against the stored values so an unchanged module is never taken for
            // modification. When no item exists, the old values are empty strings, so updating
            // with empty id and name writes nothing.
            GetIdAndName(projectHandle, moduleGuid, out var oldId, out var oldName);
            if (id != oldId || name != oldName)
            {
                IMetaObject moduleMetaObjectCopy = null;
                try
                {
                    // If GetObjectToModify throws, the copy stays null and the finally block skips
                    // SetObject. If the update throws, the copy is still written back.
                    moduleMetaObjectCopy = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, moduleGuid);
                    UpdateIdAndName((IDeviceObject)moduleMetaObjectCopy.Object, id, name);
                }
                finally
                {
                    if (moduleMetaObjectCopy != null)
                    {
                        APEnvironment.ObjectMgr.SetObject(moduleMetaObjectCopy, true, null);
                    }
                }
            }
        }

        /// <summary>
        /// Only the first DeviceManager item is removed before the new one is added.
        /// SecurityElement.Escape keeps characters such as &lt; and &amp; in id or name from
        /// breaking the XML. The new item has no SetupEntry, so a previously stored setup entry is
        /// dropped.
        /// </summary>
        public static void UpdateIdAndName(IDeviceObject moduleDevice, string id, string name)
        {
            ICustomItem deviceManagerCustomItem = null;
            foreach (ICustomItem customItem in moduleDevice.CustomItems)
            {
                if (customItem.Name == "DeviceManager")
                {
                    deviceManagerCustomItem = customItem;
                    break;
                }
            }
            if (deviceManagerCustomItem != null)
            {
                ((ICustomItemList2)moduleDevice.CustomItems).Remove(deviceManagerCustomItem);
            }
            ((ICustomItemList2)moduleDevice.CustomItems).Add($@"<DeviceManager><Id>{SecurityElement.Escape(id)}</Id><Name>{SecurityElement.Escape(name)}</Name></DeviceManager>", -1);
        }

        public static void UpdateIdAndNameAndSetupEntry(int projectHandle, Guid moduleGuid, string id, string name, string setupEntry)
        {
            GetIdAndNameAndSetupEntry(projectHandle, moduleGuid, out var oldId, out var oldName, out var oldSetupEntry);
            if (id != oldId || name != oldName || setupEntry != oldSetupEntry)
            {
                IMetaObject moduleMetaObjectCopy = null;
                try
                {
                    moduleMetaObjectCopy = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, moduleGuid);
                    UpdateIdAndNameAndSetupEntry((IDeviceObject)moduleMetaObjectCopy.Object, id, name, setupEntry);
                }
                finally
                {
                    if (moduleMetaObjectCopy != null)
                    {
                        APEnvironment.ObjectMgr.SetObject(moduleMetaObjectCopy, true, null);
                    }
                }
            }
        }

        /// <summary>
        /// The setup entry goes into a CDATA section without escaping, unlike id and name.
        /// </summary>
        public static void UpdateIdAndNameAndSetupEntry(IDeviceObject moduleDevice, string id, string name, string setupEntry)
        {
            ICustomItem deviceManagerCustomItem = null;
            foreach (ICustomItem customItem in moduleDevice.CustomItems)
            {
                if (customItem.Name == "DeviceManager")
                {
                    deviceManagerCustomItem = customItem;
                    break;
                }
            }
            if (deviceManagerCustomItem != null)
            {
                ((ICustomItemList2)moduleDevice.CustomItems).Remove(deviceManagerCustomItem);
            }
            ((ICustomItemList2)moduleDevice.CustomItems).Add($@"<DeviceManager><Id>{SecurityElement.Escape(id)}</Id><Name>{SecurityElement.Escape(name)}</Name><SetupEntry><![CDATA[{setupEntry}]]></SetupEntry></DeviceManager>", -1);
        }

        #endregion

        #region device info parameter

        public static void UpdateDeviceInfoParameter(int projectHandle, Guid moduleGuid, string moduleName, IDeviceIdentification deviceIdentification)
        {
            IMetaObject moduleMetaObjectCopy = null;
            try
            {
                moduleMetaObjectCopy = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, moduleGuid);
                // Only the first connector with one of the three listed interfaces is updated. The
                // return inside try still runs the finally block. If no connector matches, the
                // copy is written back unchanged.
                foreach (IConnector moduleConnector in ((IDeviceObject)(moduleMetaObjectCopy.Object)).Connectors)
                {
                    if (   moduleConnector.Interface == "IoModuleInterface"
                        || moduleConnector.Interface == "SlioSubBusInterface"
                        || moduleConnector.Interface == "IoLinkPortInterface")
                    {
                        UpdateDeviceInfoParameter(moduleConnector, moduleName, deviceIdentification);
                        return;
                    }
                }
            }
            finally
            {
                if (moduleMetaObjectCopy != null)
                {
                    APEnvironment.ObjectMgr.SetObject(moduleMetaObjectCopy, true, null);
                }
            }
        }

        /// <summary>
        /// Each of the three parameters is removed before it is re-added, so its declared type
        /// always matches the new value. String types reserve Length + 1 characters, and the value
        /// is stored in single quotes. For example, moduleName "AI8" gives std:STRING(4) with value
        /// 'AI8'.
        /// </summary>
        private static void UpdateDeviceInfoParameter(IConnector connector, string moduleName, IDeviceIdentification deviceIdentification)
        {
            if (connector.HostParameterSet.Contains(0x80000000))
            {
                connector.HostParameterSet.RemoveParameter(0x80000000);
            }
            connector
                .HostParameterSet
                .AddParameter(0x80000000, "DeviceManagerModuleName", AccessRight.Read, AccessRight.Read, ChannelType.None, $"std:STRING({moduleName.Length + 1})")
                .Value = $"'{moduleName}'";

            if (connector.HostParameterSet.Contains(0x80000001))
            {
                connector.HostParameterSet.RemoveParameter(0x80000001);
            }

            uint moduleId;
            try
            {
                // The id is read as hexadecimal after spaces are removed, and only its low 16 bits
                // are kept. For example, "0000 1A2B" becomes 0x1A2B = 6699, and "1234567" becomes
                // 0x4567 = 17767. A null, non-hex or overflowing id throws and falls to 0xffff
                // (65535).
                moduleId = Convert.ToUInt32(deviceIdentification.Id.Replace(" ", string.Empty), 16) & 0xffff;
            }
            catch
            {
                moduleId = 0xffff;
            }

            // The numeric id is stored as its decimal text, matching the std:UDINT type.
            connector
                .HostParameterSet
                .AddParameter(0x80000001, "DeviceManagerModuleId", AccessRight.Read, AccessRight.Read, ChannelType.None, "std:UDINT")
                .Value = $"{moduleId}";

            if (connector.HostParameterSet.Contains(0x80000002))
            {
                connector.HostParameterSet.RemoveParameter(0x80000002);
            }
            // The version uses the same Length + 1 sizing and quoting as the module name.
            connector
                .HostParameterSet
                .AddParameter(0x80000002, "DeviceManagerModuleVersion", AccessRight.Read, AccessRight.Read, ChannelType.None, $"std:STRING({deviceIdentification.Version.Length + 1})")
                .Value = $"'{deviceIdentification.Version}'";
        }

        /// <summary>
        /// Passes the raw Data of the first DeviceManager item to AuthFile.WriteAllText. Nothing is
        /// written if the device has no such item, and any exception is swallowed.
        /// </summary>
        public static void DumpDeviceManagerCustomItem(IDeviceObject moduleDevice, string filePath)
        {
            try
            {
                foreach (ICustomItem customItem in moduleDevice.CustomItems)
                {
                    if (customItem.Name == "DeviceManager")
                    {
                        AuthFile.WriteAllText(filePath, customItem.Data);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
