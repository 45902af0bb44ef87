/*
 * Defines the data shapes that Newtonsoft.Json fills from the device manager page's JSON: promise
 * wrappers around a result value, a flat and a nested setup of device references, I/O channels and
 * task settings. CdsDeviceSetup and CdsIoChannel convert these into their own types, and the
 * nested setup also offers its own guid lookup.
 */
namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Property names match the JSON keys of the serialized promise object exactly, so they keep
    /// their prefixed form. The value holds the resolved result, and state is read as a bool.
    /// </summary>
    public class JsonPromiseObjectStringReturn
    {
        public bool __zone_symbol__state { get; set; }
        public string __zone_symbol__value { get; set; }
    }

    public class JsonPromiseObjectDeviceSetupReturn
    {
        public bool __zone_symbol__state { get; set; }
        public DeviceManagerDeviceSetup1 __zone_symbol__value { get; set; }
    }

    public class JsonPromiseObjectDeviceSetupReturn2
    {
        public bool __zone_symbol__state { get; set; }
        public DeviceManagerDeviceSetup2 __zone_symbol__value { get; set; }
    }

    public class DeviceManagerDeviceSetup1
    {
        public DeviceManagerDeviceReference systembus { get; set; }

        public DeviceManagerDeviceReference[] devices { get; set; }
    }

    public class DeviceManagerDeviceReference
    {
        public string guid { get; set; }

        public string name { get; set; }

        public string id { get; set; }

        public string type { get; set; }

        public string version { get; set; }
    }

    public class DeviceManagerDeviceSetup2
    {
        public DeviceManagerDeviceReference2 devices { get; set; }

        /// <summary>
        /// Checks the root itself, then walks its children depth-first, each child followed by its
        /// own subtree. Returns the first node whose guid matches, or null, including when devices
        /// is null.
        /// </summary>
        public DeviceManagerDeviceReference2 FindDevice(string guid)
        {
            if (devices != null)
            {
                if (devices.guid == guid)
                {
                    return devices;
                }

                // A root without a children array has nothing more to search.
                foreach (DeviceManagerDeviceReference2 child in devices.children ?? new DeviceManagerDeviceReference2[0])
                {
                    if (child.guid == guid)
                    {
                        return child;
                    }

                    DeviceManagerDeviceReference2 deviceObject = child.FindDevice(guid);
                    if (deviceObject != null)
                    {
                        return deviceObject;
                    }
                }
            }

            return null;
        }
    }

    public class DeviceManagerDeviceReference2
    {
        public string guid { get; set; }

        public string name { get; set; }

        public string id { get; set; }

        public string type { get; set; }

        public string version { get; set; }

        public DeviceManagerDeviceReference2[] children { get; set; }

        public DeviceManagerIoChannel[] ioChannels { get; set; }

        public DeviceManagerTaskManagement taskManagement { get; set; }

        /// <summary>
        /// Compares only descendants, never this node. For a root r with child a whose child is b,
        /// r.FindDevice with b's guid compares a, then recurses into a and returns b.
        /// </summary>
        public DeviceManagerDeviceReference2 FindDevice(string guid)
        {
            if (children != null)
            {
                foreach (DeviceManagerDeviceReference2 child in children)
                {
                    if (child.guid == guid)
                    {
                        return child;
                    }

                    DeviceManagerDeviceReference2 deviceObject = child.FindDevice(guid);
                    if (deviceObject != null)
                    {
                        return deviceObject;
                    }
                }
            }

            return null;
        }
    }

    public class JsonDeviceManagerIoLinkDeviceSetupReturn
    {
        public DeviceManagerDeviceSetup2 getDeviceSetupResult { get; set; }
        public string[] getDeviceResults { get; set; }
    }

    public class DeviceManagerTaskConfig
    {
        public string name { get; set; }
        /// <summary>
        /// Held as text, exactly as it appears in the JSON.
        /// </summary>
        public string cycleTime { get; set; }
    }

    public class DeviceManagerTaskManagement
    {
        public DeviceManagerTaskManagementOperationMode operationMode { get; set; }

        public DeviceManagerTaskConfig taskConfig { get; set; }
    }

    public class DeviceManagerIoChannel
    {
        /// <summary>
        /// Kept as text; CdsIoChannel parses it as a long and uses -1 when that fails.
        /// </summary>
        public string parameterId { get; set; }

        public string name { get; set; }

        public string type { get; set; }

        /// <summary>
        /// The converter reads and writes these enums as member names, not numbers. CdsIoChannel
        /// relies on those names to map them to its own enums.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DeviceManagerChannelType channel { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DeviceManagerAccessRight offlineAccess { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DeviceManagerAccessRight onlineAccess { get; set; }
    }
}
