/*
 * Builds an in-memory device tree from one of three sources: the flat JSON setup, the nested JSON
 * setup, or the device objects stored under a project handle. CdsDeviceSetup holds the system bus
 * as a root reference and keeps its direct modules in a separate list, each module with that root
 * as Parent. CdsDeviceReference recursively builds its own Children, and CdsIoChannel converts
 * channel data from JSON or from a device parameter. FindDevice walks the tree depth-first by the
 * string Guid and returns the first match.
 */
using System;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;

namespace Galvitec.DeviceManager
{
    public class CdsDeviceSetup
    {
        public CdsDeviceReference SystembusDevice { get; private set; }

        public LList<CdsDeviceReference> ModuleDevices { get; private set; }

        public DeviceManagerTaskManagement TaskManagement { get; private set; }

        /// <summary>
        /// Flat setup: the systembus entry becomes the root and every entry of devices becomes a
        /// module whose Parent is that root. These references have no children, and TaskManagement
        /// stays null.
        /// </summary>
        public CdsDeviceSetup(DeviceManagerDeviceSetup1 deviceSetup)
        {
            SystembusDevice = new CdsDeviceReference(deviceSetup.systembus, null);

            ModuleDevices = new LList<CdsDeviceReference>();
            foreach (DeviceManagerDeviceReference module in deviceSetup.devices)
            {
                ModuleDevices.Add(new CdsDeviceReference(module, SystembusDevice));
            }

            TaskManagement = null;
        }

        /// <summary>
        /// Nested setup: the root's direct children become modules, and each module builds its own
        /// subtree recursively. A root without a children array has no modules.
        /// </summary>
        public CdsDeviceSetup(DeviceManagerDeviceSetup2 deviceSetup)
        {
            // The root of the nested JSON becomes the system bus and builds its whole subtree. As
            // a result, SystembusDevice.Children and ModuleDevices hold separate reference objects
            // for the same JSON children.
            SystembusDevice = new CdsDeviceReference(deviceSetup.devices, null);

            ModuleDevices = new LList<CdsDeviceReference>();
            foreach (DeviceManagerDeviceReference2 module in deviceSetup.devices.children ?? new DeviceManagerDeviceReference2[0])
            {
                ModuleDevices.Add(new CdsDeviceReference(module, SystembusDevice));
            }

            TaskManagement = deviceSetup.devices.taskManagement;
        }

        /// <summary>
        /// Project setup: reads the device object under deviceGuid and makes a module reference for
        /// each sub-object. Each of those recursively loads its own children from the project.
        /// </summary>
        public CdsDeviceSetup(int projectHandle, Guid deviceGuid)
        {
            SystembusDevice = new CdsDeviceReference(projectHandle, deviceGuid, null);

            IMetaObject metaObject = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, deviceGuid);

            IOrderedSubObjects orderedDeviceObject = (IOrderedSubObjects)metaObject.Object;
            // Each sub-object guid is stored at its child index, so modules follow the project's
            // child order. For guids A, B, C with indices 2, 0, 1 the array becomes B, C, A.
            Guid[] moduleDeviceGuids = new Guid[metaObject.SubObjectGuids.Length];
            foreach (Guid moduleGuid in metaObject.SubObjectGuids)
            {
                int index = orderedDeviceObject.GetChildIndex(moduleGuid);
                moduleDeviceGuids[index] = moduleGuid;
            }

            ModuleDevices = new LList<CdsDeviceReference>();
            foreach (Guid moduleGuid in moduleDeviceGuids)
            {
                ModuleDevices.Add(new CdsDeviceReference(projectHandle, moduleGuid, SystembusDevice));
            }

            TaskManagement = null;
        }

        /// <summary>
        /// Checks the system bus first, then each module followed by that module's descendants, and
        /// returns the first reference whose Guid string equals guid, or null. The search goes
        /// through ModuleDevices rather than SystembusDevice.Children, so for a nested setup it
        /// returns the module copies.
        /// </summary>
        public CdsDeviceReference FindDevice(string guid)
        {
            if (SystembusDevice.Guid == guid)
            {
                return SystembusDevice;
            }

            if (ModuleDevices != null)
            {
                foreach (CdsDeviceReference module in ModuleDevices)
                {
                    if (module.Guid == guid)
                    {
                        return module;
                    }

                    CdsDeviceReference deviceReference = module.FindDevice(guid);
                    if (deviceReference != null)
                    {
                        return deviceReference;
                    }
                }
            }

            return null;
        }
    }

    public class CdsDeviceReference
    {
        public Guid ObjectGuid { get; private set; }

        public string Guid { get; private set; }

        public string Name { get; private set; }

        public string DeviceIdentificationId { get; private set; }

        public string DeviceIdentificationType { get; private set; }

        public string DeviceIdentificationVersion { get; private set; }

        public CdsDeviceReference Parent { get; private set; }

        public LList<CdsDeviceReference> Children { get; private set; }

        public LList<CdsIoChannel> IoChannels { get; private set; }

        /// <summary>
        /// Leaves IoChannels null and Children empty, since the flat JSON entry carries neither.
        /// ObjectGuid is Guid.Empty because no project object backs this reference.
        /// </summary>
        public CdsDeviceReference(DeviceManagerDeviceReference device, CdsDeviceReference parent)
        {
            ObjectGuid = System.Guid.Empty;
            Guid = device.guid;
            Name = device.name;
            DeviceIdentificationId = device.id;
            DeviceIdentificationType = device.type;
            DeviceIdentificationVersion = device.version;
            Parent = parent;
            Children = new LList<CdsDeviceReference>();
        }

        /// <summary>
        /// Recurses into children with this reference as their Parent, so the whole subtree exists
        /// before the constructor returns. A missing children or ioChannels array gives an empty
        /// list.
        /// </summary>
        public CdsDeviceReference(DeviceManagerDeviceReference2 device, CdsDeviceReference parent)
        {
            ObjectGuid = System.Guid.Empty;
            Guid = device.guid;
            Name = device.name;
            DeviceIdentificationId = device.id;
            DeviceIdentificationType = device.type;
            DeviceIdentificationVersion = device.version;
            Parent = parent;

            Children = new LList<CdsDeviceReference>();
            if (device.children != null)
            {
                foreach (DeviceManagerDeviceReference2 child in device.children)
                {
                    Children.Add(new CdsDeviceReference(child, this));
                }
            }

            IoChannels = new LList<CdsIoChannel>();
            if (device.ioChannels != null)
            {
                foreach (DeviceManagerIoChannel ioChannel in device.ioChannels)
                {
                    IoChannels.Add(new CdsIoChannel(ioChannel));
                }
            }
        }

        /// <summary>
        /// Reads name and device identification from the project's device object. The Guid string
        /// is left empty, so a lookup by any non-empty guid never matches, and IoChannels stays
        /// null.
        /// </summary>
        public CdsDeviceReference(int projectHandle, Guid deviceGuid, CdsDeviceReference parent)
        {
            IMetaObject metaObject = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, deviceGuid);

            IDeviceObject deviceObject = (IDeviceObject)metaObject.Object;

            ObjectGuid = deviceObject.MetaObject.ObjectGuid;
            Guid = string.Empty;
            Name = deviceObject.MetaObject.Name;
            DeviceIdentificationId = deviceObject.DeviceIdentification.Id;
            DeviceIdentificationType = deviceObject.DeviceIdentification.Type.ToString();
            DeviceIdentificationVersion = deviceObject.DeviceIdentification.Version;
            Parent = parent;

            IOrderedSubObjects orderedDeviceObject = (IOrderedSubObjects)deviceObject;
            Guid[] children = new Guid[metaObject.SubObjectGuids.Length];
            foreach (Guid child in metaObject.SubObjectGuids)
            {
                int index = orderedDeviceObject.GetChildIndex(child);
                children[index] = child;
            }

            Children = new LList<CdsDeviceReference>();
            foreach (Guid child in children)
            {
                Children.Add(new CdsDeviceReference(projectHandle, child, this));
            }
        }

        /// <summary>
        /// Searches only descendants, never this reference itself. Each child is compared and then
        /// its subtree is searched before the next sibling, so the first match in depth-first order
        /// wins.
        /// </summary>
        public CdsDeviceReference FindDevice(string guid)
        {
            if (Children != null)
            {
                foreach (CdsDeviceReference child in Children)
                {
                    if (child.Guid == guid)
                    {
                        return child;
                    }

                    CdsDeviceReference deviceReference = child.FindDevice(guid);
                    if (deviceReference != null)
                    {
                        return deviceReference;
                    }
                }
            }

            return null;
        }
    }

    public class CdsIoChannel
    {
        public long ParameterId { get; private set; }

        public string Name { get; private set; }

        public IStringRef NameStringRef { get; private set; }

        public string Description { get; private set; }

        public IStringRef DescriptionStringRef { get; private set; }

        public string DataType { get; private set; }

        public ChannelType ChannelType { get; private set; }

        public AccessRight OfflineAccess { get; private set; }

        public AccessRight OnlineAccess { get; private set; }

        public CdsIoChannel(DeviceManagerIoChannel ioChannel)
        {
            // -1 marks a parameterId that is not a valid long: "12" gives 12, while "abc" or null
            // gives -1.
            ParameterId = -1;
            if (long.TryParse(ioChannel.parameterId, out long parameterId))
            {
                ParameterId = parameterId;
            }
            Name = ioChannel.name;
            NameStringRef = null;
            Description = string.Empty;
            DescriptionStringRef = null;
            DataType = ioChannel.type;

            // Channel type and both access rights are mapped by member name. Enum.GetName gives
            // the JSON enum's name and Enum.TryParse looks for that exact, case-sensitive name in
            // the target enum; if no member has that name, the default value stays.
            ChannelType = default(ChannelType);
            if (Enum.TryParse<ChannelType>(Enum.GetName(typeof(DeviceManagerChannelType), ioChannel.channel), out ChannelType channelType))
            {
                ChannelType = channelType;
            }

            OfflineAccess = default(AccessRight);
            if (Enum.TryParse<AccessRight>(Enum.GetName(typeof(DeviceManagerAccessRight), ioChannel.offlineAccess), out AccessRight offlineAccess))
            {
                OfflineAccess = offlineAccess;
            }

            OnlineAccess = default(AccessRight);
            if (Enum.TryParse<AccessRight>(Enum.GetName(typeof(DeviceManagerAccessRight), ioChannel.onlineAccess), out AccessRight onlineAccess))
            {
                OnlineAccess = onlineAccess;
            }
        }

        /// <summary>
        /// String references are filled only when the parameter implements IDataElement12;
        /// otherwise they are null. The data type requires IParameter10 because that cast is
        /// direct. GetAccessRight(false) gives offline access and GetAccessRight(true) gives online
        /// access.
        /// </summary>
        public CdsIoChannel(IParameter parameter)
        {
            ParameterId = parameter.Id;
            Name = parameter.VisibleName;
            NameStringRef = (parameter as IDataElement12)?.VisibleNameStringRef;
            Description = parameter.Description;
            DescriptionStringRef = (parameter as IDataElement12)?.DescriptionStringRef;
            DataType = ((IParameter10)parameter).ParamType;
            ChannelType = parameter.ChannelType;
            OfflineAccess = parameter.GetAccessRight(false);
            OnlineAccess = parameter.GetAccessRight(true);
        }
    }
}
