/*
 * Holds one device-tree node: a guid, two name strings and an id fixed at construction, plus a
 * child list.
 */
using System;
using _3S.CoDeSys.Utilities;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Represents a node in the project structure tree
    /// </summary>
    public class CdsDeviceObject
    {
        public Guid ObjectGuid { get; private set; }

        public string ObjectName { get; private set; }

        public string Name { get; private set; }

        public string Id { get; private set; }

        /// <summary>
        /// This is the only setter left public, so children can be attached after the node exists.
        /// </summary>
        public LList<CdsDeviceObject> ChildDevices { get; set; }

        public CdsDeviceObject(Guid objectGuid, string objectName, string name, string id, LList<CdsDeviceObject> childDevices)
        {
            ObjectGuid = objectGuid;
            ObjectName = objectName;
            Name = name;
            Id = id;
            ChildDevices = childDevices;
        }
    }
}
