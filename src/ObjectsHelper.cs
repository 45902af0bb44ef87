/*
 * Static helpers that navigate the project object tree through APEnvironment.ObjectMgr. They climb
 * parent links to find the root host, the nearest system bus device, or the ancestor sitting
 * directly under a system bus, and they flatten a device subtree in display order. Classification
 * helpers compare the device identification Type and Id with Constants to tell the system bus
 * apart from module, sub bus and sub bus port devices; the latter three count only when a system
 * bus lies above them. Other groups build IEC identifiers, check that a device name is unused
 * under one root host, and find the application, its task configuration and its tasks. The class
 * holds no fields, so each result depends only on the arguments and the project tree at call time.
 */
using _3S.CoDeSys;
using _3S.CoDeSys.ApplicationObject;
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.ICON;
using _3S.CoDeSys.Core.LanguageModel;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.SourceControl;
using _3S.CoDeSys.CoreCommands;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Engine;
using _3S.CoDeSys.Settings;
using _3S.CoDeSys.Utilities;
using System;
using System.Collections.Generic;
using _3S.CoDeSys.ComponentModel;

namespace Galvitec.DeviceManager
{
    public static class ObjectsHelper
    {
        /// <summary>
        /// Returns the top-level ancestor of the object by following ParentObjectGuid until it is
        /// Guid.Empty. An object without a parent is its own result. An empty or nonexistent guid
        /// gives null. Name uniqueness and the application lookup below are both scoped to this
        /// root host.
        /// </summary>
        public static IMetaObjectStub GetHostStub(int projectHandle, Guid objectGuid)
        {
            if (objectGuid != Guid.Empty)
            {
                if (APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid))
                {
                    IMetaObjectStub moHost = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
                    // Each step reads only the lightweight stub, not the full object, to get the
                    // next parent guid.
                    while (moHost.ParentObjectGuid != Guid.Empty)
                    {
                        moHost = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, moHost.ParentObjectGuid);
                    }
                    return moHost;
                }
            }
            return null;
        }

        /// <summary>
        /// Climbs from the given device until its parent is systemBusGuid, so the result is the
        /// ancestor sitting directly under the system bus. The out list receives that ancestor
        /// followed by its whole subtree in display order. The loop has no other stop condition, so the object is
        /// expected to lie below systemBusGuid.
        /// </summary>
        public static Tuple<Guid, string, string, string> GetParentSubBusModule(int projectHandle, Guid objectGuid, Guid systemBusGuid, out LList<Tuple<Guid, string, string, string>> allSubBusSubDeviceGuids)
        {
            IMetaObject moDevice = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
            IDeviceObject iSubBusSubDevice = (IDeviceObject)moDevice.Object;
            while (iSubBusSubDevice.MetaObject.ParentObjectGuid != systemBusGuid)
            {
                moDevice = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, iSubBusSubDevice.MetaObject.ParentObjectGuid);
                iSubBusSubDevice = (IDeviceObject)moDevice.Object;
            }
            // Id, name and setup entry come from the ancestor found by the climb, not from the
            // starting device, so the returned tuple describes the module directly under the
            // system bus.
            ModuleDataHelper.GetIdAndNameAndSetupEntry(iSubBusSubDevice, out string id, out string name, out string setupEntry);
            Tuple<Guid, string, string, string> parent = new Tuple<Guid, string, string, string>(moDevice.ObjectGuid, id, name, setupEntry);
            // The out list is only assigned after the climb, so it reflects the subtree of the
            // found ancestor and not that of the starting object. The ancestor itself comes first.
            allSubBusSubDeviceGuids = new LList<Tuple<Guid, string, string, string>>();
            allSubBusSubDeviceGuids.Add(parent);
            allSubBusSubDeviceGuids.AddRange(GetAllSubBusSubModules(moDevice));
            return parent;
        }

        /// <summary>
        /// Reads the full object for the guid and recurses into the meta-object overload. This is
        /// how each level of the recursion below fetches a child.
        /// </summary>
        private static LList<Tuple<Guid, string, string, string>> GetAllSubBusSubModules(int projectHandle, Guid objectGuid)
        {
            return GetAllSubBusSubModules(APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid));
        }

        /// <summary>
        /// Determines the dependent sub devices of the given sub bus sub device (recursively in helper function).
        /// </summary>
        /// <param name="moDevice">Meta object of the sub bus sub device.</param>
        /// <returns>List of object guid, id, name and setup entry of the dependent sub devices.</returns>
        private static LList<Tuple<Guid, string, string, string>> GetAllSubBusSubModules(IMetaObject moDevice)
        {
            LList<Tuple<Guid, string, string, string>> allDependentSubDevicesGuids = new LList<Tuple<Guid, string, string, string>>();
            // The device object must implement IOrderedSubObjects. Its GetChildIndex gives each
            // child's display position, which can differ from the order of SubObjectGuids.
            IOrderedSubObjects co = (IOrderedSubObjects)moDevice.Object;
            // The array has one slot per child and is filled by display index. The second loop
            // therefore emits children in display order, whatever order they are visited in.
            Tuple<Tuple<Guid, string, string, string>, LList<Tuple<Guid, string, string, string>>>[] childTuples =
                new Tuple<Tuple<Guid, string, string, string>, LList<Tuple<Guid, string, string, string>>>[moDevice.SubObjectGuids.Length];
            foreach (Guid childGuid in moDevice.SubObjectGuids)
            {
                int index = co.GetChildIndex(childGuid);
                // ModuleDataHelper supplies the id, name and setup entry for each child, looked up
                // by its guid within the same project.
                ModuleDataHelper.GetIdAndNameAndSetupEntry(moDevice.ProjectHandle, childGuid, out string id, out string name, out string setupEntry);
                // Each slot pairs the child's own tuple with its whole flattened subtree, which is
                // gathered by recursing through the int overload.
                childTuples[index] = new Tuple<Tuple<Guid, string, string, string>, LList<Tuple<Guid, string, string, string>>>(
                    new Tuple<Guid, string, string, string>(childGuid, id, name, setupEntry),
                    GetAllSubBusSubModules(moDevice.ProjectHandle, childGuid));
            }
            // Emits a depth-first pre-order: each child is followed directly by all its
            // descendants. Example: children B at index 1 and A at index 0, where A has child A1,
            // give A, A1, B.
            foreach (Tuple<Tuple<Guid, string, string, string>, LList<Tuple<Guid, string, string, string>>> childTuple in childTuples)
            {
                allDependentSubDevicesGuids.Add(childTuple.Item1);
                allDependentSubDevicesGuids.AddRange(childTuple.Item2);
            }
            return allDependentSubDevicesGuids;
        }

        /// <summary>
        /// Returns the nearest system bus device at or above the object. The object itself is
        /// tested first, then each ancestor up to the root. Null when the guid does not exist or no
        /// system bus lies on the path.
        /// </summary>
        public static IDeviceObject GetParentSystemBus(int projectHandle, Guid objectGuid)
        {
            if (APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid))
            {
                // Testing the object itself first means that passing a system bus returns that
                // same device.
                if (IsDeviceManagerSystemBusDevice(projectHandle, objectGuid, out IDeviceObject systemBusDevice))
                {
                    return systemBusDevice;
                }
                IMetaObjectStub moHost = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
                while (moHost.ParentObjectGuid != Guid.Empty)
                {
                    moHost = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, moHost.ParentObjectGuid);
                    // The first match while climbing wins, so a nearer system bus hides any system
                    // bus further up.
                    if (IsDeviceManagerSystemBusDevice(projectHandle, moHost.ObjectGuid, out systemBusDevice))
                    {
                        return systemBusDevice;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks only at the direct children of hostGuid and returns the first system bus among
        /// them in SubObjectGuids order. Deeper levels are not searched, and null means no direct
        /// child matched.
        /// </summary>
        public static IDeviceObject GetChildSystemBusDevice(int projectHandle, Guid hostGuid)
        {
            IMetaObjectStub moHost = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, hostGuid);
            foreach (Guid childGuid in moHost.SubObjectGuids)
            {
                if (IsDeviceManagerSystemBusDevice(projectHandle, childGuid, out IDeviceObject systemBusDevice))
                {
                    return systemBusDevice;
                }
            }
            return null;
        }

        /// <summary>
        /// A device counts as the system bus when its identification Type equals
        /// Constants.SYSTEMBUS_TYPE and its Id, upper-cased with the invariant culture, equals
        /// Constants.SYSTEMBUS_ID. The out parameter is nulled first, so every false return leaves
        /// it null.
        /// </summary>
        public static bool IsDeviceManagerSystemBusDevice(int projectHandle, Guid objectGuid, out IDeviceObject systemBusDevice)
        {
            systemBusDevice = null;
            if (objectGuid == Guid.Empty)
            {
                return false;
            }
            if (!APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid))
            {
                return false;
            }
            IMetaObjectStub moDevice = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
            // The stub's ObjectType is checked before the full object is read, so non-device
            // objects are rejected without loading them.
            if (!typeof(IDeviceObject).IsAssignableFrom(moDevice.ObjectType))
            {
                return false;
            }
            //
            // check type and id
            //
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
            // Even after the stub type test, the loaded object must actually be an IDeviceObject.
            // Otherwise the result is false.
            if (!(mo.Object is IDeviceObject device))
            {
                return false;
            }
            // Upper-casing the Id removes the Id's own letter case from the comparison; the
            // constant is compared exactly as written.
            if ((device.DeviceIdentification.Type == Constants.SYSTEMBUS_TYPE) && (device.DeviceIdentification.Id.ToUpperInvariant() == Constants.SYSTEMBUS_ID))
            {
                systemBusDevice = device;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as the overload above, starting from a stub the caller already holds. The
        /// empty-guid and existence checks are therefore left out.
        /// </summary>
        public static bool IsDeviceManagerSystemBusDevice(IMetaObjectStub mos, out IDeviceObject systemBusDevice)
        {
            systemBusDevice = null;
            if (!typeof(IDeviceObject).IsAssignableFrom(mos.ObjectType))
            {
                return false;
            }
            //
            // check type and id
            //
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(mos.ProjectHandle, mos.ObjectGuid);
            if (!(mo.Object is IDeviceObject device))
            {
                return false;
            }
            if ((device.DeviceIdentification.Type == Constants.SYSTEMBUS_TYPE) && (device.DeviceIdentification.Id.ToUpperInvariant() == Constants.SYSTEMBUS_ID))
            {
                systemBusDevice = device;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts module, sub bus and sub bus port devices only when a system bus lies above them.
        /// On success systemBusDevice and exactly one of moduleDevice, subBusDevice and
        /// subBusSubDevice are set, matching the device Type. A matching type with no system bus
        /// above returns false and leaves all outs null.
        /// </summary>
        public static bool IsDeviceManagerSubDevice(IMetaObjectStub mos, out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
        {
            systemBusDevice = null;
            moduleDevice = null;
            subBusDevice = null;
            subBusSubDevice = null;
            IMetaObjectStub moQuery = mos;
            if (!typeof(IDeviceObject).IsAssignableFrom(moQuery.ObjectType))
            {
                return false;
            }
            //
            // check type
            //
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(moQuery.ProjectHandle, moQuery.ObjectGuid);
            if (!(mo.Object is IDeviceObject device))
            {
                return false;
            }
            if ((device.DeviceIdentification.Type != Constants.MODULE_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUS_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUSPORT_TYPE))
            {
                return false;
            }
            // The search climbs all the way to the root, so a system bus anywhere above qualifies,
            // not only the direct parent.
            IDeviceObject systemBusDevice2 = GetParentSystemBus(moQuery.ProjectHandle, moQuery.ObjectGuid);
            if (systemBusDevice2 != null)
            {
                systemBusDevice = systemBusDevice2;
                if (device.DeviceIdentification.Type == Constants.MODULE_TYPE)
                {
                    moduleDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUS_TYPE)
                {
                    subBusDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUSPORT_TYPE)
                {
                    subBusSubDevice = device;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Guid-based form of the stub overload above. It adds the empty-guid and existence checks
        /// before the same type test and system bus search.
        /// </summary>
        public static bool IsDeviceManagerSubDevice(int projectHandle, Guid objectGuid, out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
        {
            systemBusDevice = null;
            moduleDevice = null;
            subBusDevice = null;
            subBusSubDevice = null;
            if (objectGuid == Guid.Empty)
            {
                return false;
            }
            if (!APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid))
            {
                return false;
            }
            IMetaObjectStub moQuery = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
            if (!typeof(IDeviceObject).IsAssignableFrom(moQuery.ObjectType))
            {
                return false;
            }
            //
            // check type
            //
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
            if (!(mo.Object is IDeviceObject device))
            {
                return false;
            }
            if ((device.DeviceIdentification.Type != Constants.MODULE_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUS_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUSPORT_TYPE))
            {
                return false;
            }
            IDeviceObject systemBusDevice2 = GetParentSystemBus(moQuery.ProjectHandle, moQuery.ObjectGuid);
            if (systemBusDevice2 != null)
            {
                systemBusDevice = systemBusDevice2;
                if (device.DeviceIdentification.Type == Constants.MODULE_TYPE)
                {
                    moduleDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUS_TYPE)
                {
                    subBusDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUSPORT_TYPE)
                {
                    subBusSubDevice = device;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests only the Type against Constants.MODULE_TYPE. Unlike IsDeviceManagerSubDevice, it
        /// requires no system bus above and does not read the tree at all.
        /// </summary>
        public static bool IsDeviceManagerModuleDevice(IObject obj, out IDeviceObject moduleDevice)
        {
            //
            // check type
            //
            if (obj is IDeviceObject device)
            {
                if (device.DeviceIdentification.Type == Constants.MODULE_TYPE)
                {
                    moduleDevice = device;
                    return true;
                }
            }
            moduleDevice = null;
            return false;
        }

        /// <summary>
        /// Checks if the object is the plugin system bus or a plugin sub device.
        /// </summary>
        public static bool IsDeviceManagerSystemBusOrSubDevice(IObject obj, int projectHandle, Guid parentObjectGuid, out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
        {
            // The system bus test uses only obj. For the other three types, the system bus search
            // starts at parentObjectGuid and includes that parent, so obj's own position in the
            // tree is never read.
            systemBusDevice = null;
            moduleDevice = null;
            subBusDevice = null;
            subBusSubDevice = null;
            //
            // check type and id
            //
            if (!(obj is IDeviceObject device))
            {
                return false;
            }
            // A system bus returns at once with only systemBusDevice set; the module and sub bus
            // outs stay null.
            if ((device.DeviceIdentification.Type == Constants.SYSTEMBUS_TYPE) && (device.DeviceIdentification.Id.ToUpperInvariant() == Constants.SYSTEMBUS_ID))
            {
                systemBusDevice = device;
                return true;
            }
            if ((device.DeviceIdentification.Type != Constants.MODULE_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUS_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUSPORT_TYPE))
            {
                return false;
            }
            IDeviceObject systemBusDevice2 = GetParentSystemBus(projectHandle, parentObjectGuid);
            if (systemBusDevice2 != null)
            {
                systemBusDevice = systemBusDevice2;
                if (device.DeviceIdentification.Type == Constants.MODULE_TYPE)
                {
                    moduleDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUS_TYPE)
                {
                    subBusDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUSPORT_TYPE)
                {
                    subBusSubDevice = device;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the IObject overload, this one reads the object by guid. For the three sub-device
        /// types it also requires the direct parent to be a device object before searching upward.
        /// </summary>
        public static bool IsDeviceManagerSystemBusOrSubDevice(int projectHandle, Guid objectGuid, out IDeviceObject systemBusDevice, out IDeviceObject moduleDevice, out IDeviceObject subBusDevice, out IDeviceObject subBusSubDevice)
        {
            systemBusDevice = null;
            moduleDevice = null;
            subBusDevice = null;
            subBusSubDevice = null;
            if (objectGuid == Guid.Empty)
            {
                return false;
            }
            if (!APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid))
            {
                return false;
            }
            IMetaObjectStub moDevice = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
            if (!typeof(IDeviceObject).IsAssignableFrom(moDevice.ObjectType))
            {
                return false;
            }
            //
            // check type and id
            //
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
            if (!(mo.Object is IDeviceObject device))
            {
                return false;
            }
            if ((device.DeviceIdentification.Type == Constants.SYSTEMBUS_TYPE) && (device.DeviceIdentification.Id.ToUpperInvariant() == Constants.SYSTEMBUS_ID))
            {
                systemBusDevice = device;
                return true;
            }
            if ((device.DeviceIdentification.Type != Constants.MODULE_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUS_TYPE) && (device.DeviceIdentification.Type != Constants.IOSUBBUSPORT_TYPE))
            {
                return false;
            }
            // A sub device whose direct parent is not a device object is rejected, even if a
            // system bus lies further up.
            IMetaObjectStub moHost = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, moDevice.ParentObjectGuid);
            if (!typeof(IDeviceObject).IsAssignableFrom(moHost.ObjectType))
            {
                return false;
            }
            // The object has already failed the system bus test, so GetParentSystemBus in effect
            // begins its match at the parent.
            IDeviceObject systemBusDevice2 = GetParentSystemBus(projectHandle, objectGuid);
            if (systemBusDevice2 != null)
            {
                systemBusDevice = systemBusDevice2;
                if (device.DeviceIdentification.Type == Constants.MODULE_TYPE)
                {
                    moduleDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUS_TYPE)
                {
                    subBusDevice = device;
                }
                else if (device.DeviceIdentification.Type == Constants.IOSUBBUSPORT_TYPE)
                {
                    subBusSubDevice = device;
                }
                return true;
            }
            return false;
        }

        #region Identifier

        /// <summary>
        /// Returns name unchanged when it passes CheckUniqueIdentifier. Otherwise it derives a base
        /// from defaultInstanceName through BuildIecIdentifier and appends a counter until a free,
        /// valid identifier is found.
        /// </summary>
        public static string CreateUniqueIdentifier(int projectHandle, string name, string defaultInstanceName, Guid ownGuid, IMetaObjectStub host, LList<string> reservedNames)
        {
            // A host that has a parent and is not an application object is replaced by its root
            // host. The check then covers the same top-level object that FindDeviceByName compares
            // against. An application object host, or a host at the root, is kept as given.
            if (host != null && host.ParentObjectGuid != Guid.Empty && !typeof(IApplicationObject).IsAssignableFrom(host.ObjectType))
            {
                host = GetHostStub(host.ProjectHandle, host.ObjectGuid);
            }
            if (CheckUniqueIdentifier(projectHandle, name, ownGuid, host, reservedNames))
            {
                return name;
            }
            string newName = BuildIecIdentifier(defaultInstanceName);
            int num = 1;
            // The first candidate always uses an underscore separator, even when the base already
            // ends in one.
            string retVal = newName + "_" + num.ToString();
            // The loop tests retVal, then builds the next candidate from the current num before
            // incrementing it, so its first pass rebuilds the candidate for 1. Example: base
            // "Motor" with "Motor_1" taken tries "Motor_1", "Motor_1", then "Motor_2". A base "X_"
            // tries "X__1", then "X_1", "X_2". There is no upper bound; the loop runs until a
            // candidate passes.
            while (!CheckUniqueIdentifier(projectHandle, retVal, ownGuid, host, reservedNames))
            {
                if (newName.EndsWith("_"))
                {
                    retVal = newName + num.ToString();
                }
                else
                {
                    retVal = newName + "_" + num.ToString();
                }
                num++;
            }
            return retVal;
        }

        /// <summary>
        /// A name is valid when it is non-empty, not in reservedNames, not used by another device
        /// under the root host of mosHost, and scanned as an identifier token. reservedNames may be
        /// null, but mosHost is dereferenced and must not be.
        /// </summary>
        public static bool CheckUniqueIdentifier(int projectHandle, string name, Guid ownGuid, IMetaObjectStub mosHost, LList<string> reservedNames)
        {
            if (name == "")
            {
                return false;
            }
            if (reservedNames != null && reservedNames.Contains(name))
            {
                return false;
            }
            // FindDeviceByName returns Guid.Empty when nothing matches. A free name passes, and a
            // used name passes only when it belongs to ownGuid itself, for example when renaming
            // to the current name.
            Guid retVal = FindDeviceByName(projectHandle, mosHost.ObjectGuid, name);
            if (retVal != Guid.Empty && retVal != ownGuid)
            {
                return false;
            }
            IScanner s = APEnvironment.LanguageModelMgr.CreateScanner(name, bErrors: false, bComment: false, bPragma: false, bText: false);
            s.AllowMultipleUnderlines = true;
            s.GetNext(out IToken t);
            if (t.Type != TokenType.Identifier)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first device carrying this name whose root host is guidHost, or Guid.Empty
        /// when none does. A device whose root host cannot be resolved counts as a match for any
        /// host.
        /// </summary>
        public static Guid FindDeviceByName(int projectHandle, Guid guidHost, string name)
        {
            // Every object with this name is considered; non-device hits are skipped by the type
            // test below.
            Guid[] array = APEnvironment.ObjectMgr.GetAllObjects(projectHandle, name);
            foreach (Guid itGuid in array)
            {
                IMetaObjectStub moQuery = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, itGuid);
                if (typeof(IDeviceObject).IsAssignableFrom(moQuery.ObjectType))
                {
                    // moQuery is reused for the root host stub. Comparing its guid with guidHost
                    // limits a match to the same top-level object.
                    moQuery = ObjectsHelper.GetHostStub(projectHandle, itGuid);
                    if (moQuery == null)
                    {
                        return itGuid;
                    }
                    if (guidHost == moQuery.ObjectGuid)
                    {
                        return itGuid;
                    }
                }
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Maps name to an IEC-style identifier. ASCII letters and digits are kept, every run of
        /// other characters (including spaces and non-ASCII letters) becomes one underscore, a
        /// leading digit gets an underscore prefix, and trailing underscores are removed. Example:
        /// "3 Phase-Motor!" gives "_3_Phase_Motor". name[0] is read first, so name must hold at
        /// least one character.
        /// </summary>
        public static string BuildIecIdentifier(string name)
        {
            bool lastWasUnderline = false;
            LStringBuilder stringBuilder = new LStringBuilder();
            if ("0123456789".IndexOf(name[0]) >= 0)
            {
                stringBuilder.Append('_');
                // Setting the flag keeps an immediately following non-alphanumeric character from
                // adding a second underscore.
                lastWasUnderline = true;
            }
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')))
                {
                    stringBuilder.Append(c);
                    lastWasUnderline = false;
                }
                else if (!lastWasUnderline)
                {
                    stringBuilder.Append('_');
                    lastWasUnderline = true;
                }
            }
            string retVal = stringBuilder.ToString();
            // All trailing underscores are removed. Input made only of separators, such as "!!",
            // therefore ends up empty before the scanner check.
            while (retVal.EndsWith("_"))
            {
                retVal = retVal.Remove(retVal.Length - 1);
            }
            // If the scanner does not report the result as an identifier token, an underscore is
            // appended. CreateUniqueIdentifier then uses that trailing underscore as the separator
            // before its counter.
            APEnvironment.LanguageModelMgr.CreateScanner(retVal, bErrors: false, bComment: false, bPragma: false, bText: false).GetNext(out IToken t);
            if (t.Type != TokenType.Identifier)
            {
                return retVal + "_";
            }
            return retVal;
        }

        #endregion Identifier

        #region Application and Tasks

        /// <summary>
        /// Gets the name of the selected Object from the primary project.
        /// </summary>
        /// <returns></returns>
        public static string GetSelectedObjectDeviceName()
        {
            // A name is returned only when exactly one node is selected in the primary project,
            // that node is a device, and ModuleDataHelper.GetIdAndName succeeds for it. A missing
            // selection, several selected nodes or a failed lookup all give an empty string.
            if (APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes != null && APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes.Length == 1)
            {
                if (APEnvironment.Engine.Projects.PrimaryProject.SelectedSVNodes[0].GetObjectToRead().Object is IDeviceObject device && ModuleDataHelper.GetIdAndName(device, out string _, out string devicename))
                {
                    return devicename;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the name of the object currently in front of the paste position.
        /// </summary>
        /// <param name="device">Device for which the paste operation is going to be executed.</param>
        /// <param name="index">Index where to paste the object from clipboard.</param>
        /// <returns></returns>
        public static string GetPasteBeforeDeviceName(IDeviceObject device, int index)
        {
            // Stays empty when the device has no ordered children or no child sits at index, for
            // example when pasting after the last child.
            string deviceName = string.Empty;

            if (device is IOrderedSubObjects subs)
            {
                foreach (Guid childGuid in device.MetaObject.SubObjectGuids)
                {
                    // Matches on the display index from IOrderedSubObjects, not on the position in
                    // SubObjectGuids.
                    if (subs.GetChildIndex(childGuid) == index)
                    {
                        if (ModuleDataHelper.GetIdAndName(device.MetaObject.ProjectHandle, childGuid, out _, out string devicename))
                        {
                            deviceName = devicename;
                            break;
                        }
                        else
                        {
                            // When ModuleDataHelper cannot name the child, the plain object name
                            // from its stub is used instead.
                            deviceName = APEnvironment.ObjectMgr.GetMetaObjectStub(device.MetaObject.ProjectHandle, childGuid).Name;
                            break;
                        }
                    }
                }
            }
            return deviceName;
        }


        /// <summary>
        /// Goes to the root host, then to its first IPlcLogicObject child, then to that object's
        /// first IApplicationObject child. Null when any step finds nothing, including a
        /// nonexistent objectGuid.
        /// </summary>
        public static IMetaObjectStub GetApplication(int projectHandle, Guid objectGuid)
        {
            IMetaObjectStub moHost = GetHostStub(projectHandle, objectGuid);
            if (moHost != null)
            {
                IMetaObjectStub moPlcLogic = GetPlcLogic(moHost);
                if (moPlcLogic != null)
                {
                    foreach (Guid childGuid in moPlcLogic.SubObjectGuids)
                    {
                        IMetaObjectStub moApplicationChild = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, childGuid);
                        if (typeof(IApplicationObject).IsAssignableFrom(moApplicationChild.ObjectType))
                        {
                            return moApplicationChild;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only direct children of the host are searched, and the first match in SubObjectGuids
        /// order wins.
        /// </summary>
        private static IMetaObjectStub GetPlcLogic(IMetaObjectStub mosHost)
        {
            foreach (Guid childGuid in mosHost.SubObjectGuids)
            {
                IMetaObjectStub moChild = APEnvironment.ObjectMgr.GetMetaObjectStub(mosHost.ProjectHandle, childGuid);
                if (typeof(_3S.CoDeSys.PlcLogicObject.IPlcLogicObject).IsAssignableFrom(moChild.ObjectType))
                {
                    return moChild;
                }
            }
            return null;
        }

        public static _3S.CoDeSys.TaskConfig.ITaskObject[] GetTasks(int projectHandle, Guid guidApp)
        {
            IMetaObjectStub moTaskConfig = GetTaskConfig(APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, guidApp));
            // The TaskConfigSortedByName setting chooses between name order and child order. When
            // the application has no task configuration, both paths return an empty array.
            if (APEnvironment.TaskConfigChangeHandler.TaskConfigSortedByName)
            {
                return GetTasksSortedByName(moTaskConfig);
            }
            return GetTasks(moTaskConfig);
        }

        /// <summary>
        /// Keeps the order of SubObjectGuids and skips children that are not tasks.
        /// </summary>
        private static _3S.CoDeSys.TaskConfig.ITaskObject[] GetTasks(IMetaObjectStub mosTaskConfig)
        {
            LList<_3S.CoDeSys.TaskConfig.ITaskObject> taskList = new LList<_3S.CoDeSys.TaskConfig.ITaskObject>();
            if (mosTaskConfig != null)
            {
                foreach (Guid childGuid in mosTaskConfig.SubObjectGuids)
                {
                    IMetaObjectStub moChild = APEnvironment.ObjectMgr.GetMetaObjectStub(mosTaskConfig.ProjectHandle, childGuid);
                    if (typeof(_3S.CoDeSys.TaskConfig.ITaskObject).IsAssignableFrom(moChild.ObjectType))
                    {
                        IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(moChild.ProjectHandle, moChild.ObjectGuid);
                        taskList.Add((_3S.CoDeSys.TaskConfig.ITaskObject)mo.Object);
                    }
                }
            }
            return taskList.ToArray();
        }

        private static _3S.CoDeSys.TaskConfig.ITaskObject[] GetTasksSortedByName(IMetaObjectStub mosTaskConfig)
        {
            // LSortedList is keyed on the object name, so tasks come out ordered by name under the
            // list's key comparison.
            LSortedList<string, _3S.CoDeSys.TaskConfig.ITaskObject> taskMap = new LSortedList<string, _3S.CoDeSys.TaskConfig.ITaskObject>();
            if (mosTaskConfig != null)
            {
                foreach (Guid childGuid in mosTaskConfig.SubObjectGuids)
                {
                    IMetaObjectStub moChild = APEnvironment.ObjectMgr.GetMetaObjectStub(mosTaskConfig.ProjectHandle, childGuid);
                    if (typeof(_3S.CoDeSys.TaskConfig.ITaskObject).IsAssignableFrom(moChild.ObjectType))
                    {
                        IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(moChild.ProjectHandle, moChild.ObjectGuid);
                        taskMap.Add(mo.Name, (_3S.CoDeSys.TaskConfig.ITaskObject)mo.Object);
                    }
                }
            }
            // Values are enumerated in key order and copied into a new array.
            return taskMap.Values.ToLList().ToArray();
        }

        /// <summary>
        /// The name match uses InvariantCultureIgnoreCase, so "MainTask" and "MAINTASK" are equal.
        /// The first matching task in child order is returned. Null when no task matches or the
        /// application has no task configuration.
        /// </summary>
        public static _3S.CoDeSys.TaskConfig.ITaskObject GetTask(IMetaObjectStub mosApp, string taskName)
        {
            IMetaObjectStub moTaskConfig = GetTaskConfig(mosApp);
            if (moTaskConfig != null)
            {
                foreach (Guid childGuid in moTaskConfig.SubObjectGuids)
                {
                    IMetaObjectStub moChild = APEnvironment.ObjectMgr.GetMetaObjectStub(moTaskConfig.ProjectHandle, childGuid);
                    if (typeof(_3S.CoDeSys.TaskConfig.ITaskObject).IsAssignableFrom(moChild.ObjectType))
                    {
                        _3S.CoDeSys.TaskConfig.ITaskObject task = (_3S.CoDeSys.TaskConfig.ITaskObject)APEnvironment.ObjectMgr.GetObjectToRead(moChild.ProjectHandle, moChild.ObjectGuid).Object;
                        if (string.Compare(task.Name, taskName, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            return task;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches direct children only and returns the first task configuration stub, or null.
        /// </summary>
        private static IMetaObjectStub GetTaskConfig(IMetaObjectStub mosApp)
        {
            foreach (Guid childGuid in mosApp.SubObjectGuids)
            {
                IMetaObjectStub moChild = APEnvironment.ObjectMgr.GetMetaObjectStub(mosApp.ProjectHandle, childGuid);
                if (typeof(_3S.CoDeSys.TaskConfig.ITaskConfigObject).IsAssignableFrom(moChild.ObjectType))
                {
                    return moChild;
                }
            }
            return null;
        }

        /// <summary>
        /// A task configuration sets only taskConfig. A task sets both outs, taking its direct
        /// parent as the task configuration. Empty, nonexistent or other objects return false with
        /// both outs null.
        /// </summary>
        public static bool IsTaskConfigOrTaskObject(int projectHandle, Guid objectGuid, out _3S.CoDeSys.TaskConfig.ITaskConfigObject taskConfig, out _3S.CoDeSys.TaskConfig.ITaskObject task)
        {
            taskConfig = null;
            task = null;
            if (objectGuid == Guid.Empty)
            {
                return false;
            }
            if (!APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid))
            {
                return false;
            }
            IMetaObjectStub moQuery = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
            if (typeof(_3S.CoDeSys.TaskConfig.ITaskConfigObject).IsAssignableFrom(moQuery.ObjectType))
            {
                IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
                taskConfig = (_3S.CoDeSys.TaskConfig.ITaskConfigObject)mo.Object;
                return true;
            }
            if (typeof(_3S.CoDeSys.TaskConfig.ITaskObject).IsAssignableFrom(moQuery.ObjectType))
            {
                // The parent is cast straight to ITaskConfigObject, so a task is expected to sit
                // directly under its task configuration.
                IMetaObject moTaskConfig = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, moQuery.ParentObjectGuid);
                taskConfig = (_3S.CoDeSys.TaskConfig.ITaskConfigObject)moTaskConfig.Object;
                IMetaObject moTask = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
                task = (_3S.CoDeSys.TaskConfig.ITaskObject)moTask.Object;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on an already loaded object and never reads parents. For a task, only task is set
        /// and taskConfig stays null, unlike the guid overload.
        /// </summary>
        public static bool IsTaskConfigOrTaskObject(IMetaObject mo, out _3S.CoDeSys.TaskConfig.ITaskConfigObject taskConfig, out _3S.CoDeSys.TaskConfig.ITaskObject task)
        {
            taskConfig = null;
            task = null;
            if (mo.Object is _3S.CoDeSys.TaskConfig.ITaskConfigObject taskConf)
            {
                taskConfig = taskConf;
                return true;
            }
            if (mo.Object is _3S.CoDeSys.TaskConfig.ITaskObject taskObj)
            {
                task = taskObj;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pure type test on the object; on success exactly one of the two outs is set.
        /// </summary>
        public static bool IsTaskOrTaskPouCallObject(IObject obj, out _3S.CoDeSys.TaskConfig.ITaskObject task, out _3S.CoDeSys.TaskConfig.ITaskPOUCallObject taskPouCall)
        {
            task = null;
            taskPouCall = null;
            if (obj is _3S.CoDeSys.TaskConfig.ITaskObject iTask)
            {
                task = iTask;
                return true;
            }
            if (obj is _3S.CoDeSys.TaskConfig.ITaskPOUCallObject iTaskPOUCall)
            {
                taskPouCall = iTaskPOUCall;
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a POU call object, the parent is read as its task and the grandparent as the task
        /// configuration, and then all three outs are set. Any other object type returns false with
        /// the outs null.
        /// </summary>
        public static bool IsTaskPouCallObject(int projectHandle, Guid objectGuid, out _3S.CoDeSys.TaskConfig.ITaskConfigObject taskConfig, out _3S.CoDeSys.TaskConfig.ITaskObject task, out _3S.CoDeSys.TaskConfig.ITaskPOUCallObject taskPouCall)
        {
            taskConfig = null;
            task = null;
            taskPouCall = null;
            if (objectGuid == Guid.Empty)
            {
                return false;
            }
            if (!APEnvironment.ObjectMgr.ExistsObject(projectHandle, objectGuid))
            {
                return false;
            }
            IMetaObjectStub moQuery = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, objectGuid);
            if (typeof(_3S.CoDeSys.TaskConfig.ITaskPOUCallObject).IsAssignableFrom(moQuery.ObjectType))
            {
                IMetaObject moTask = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, moQuery.ParentObjectGuid);
                task = (_3S.CoDeSys.TaskConfig.ITaskObject)moTask.Object;
                IMetaObject moTaskConfig = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, moTask.ParentObjectGuid);
                taskConfig = (_3S.CoDeSys.TaskConfig.ITaskConfigObject)moTaskConfig.Object;
                IMetaObject moTaskPouCall = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, objectGuid);
                taskPouCall = (_3S.CoDeSys.TaskConfig.ITaskPOUCallObject)moTaskPouCall.Object;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Type test only, with no tree access; the out is null whenever false is returned.
        /// </summary>
        public static bool IsTaskPouCallObject(IObject obj, out _3S.CoDeSys.TaskConfig.ITaskPOUCallObject taskPouCall)
        {
            taskPouCall = null;
            if (obj is _3S.CoDeSys.TaskConfig.ITaskPOUCallObject iTaskPOUCall)
            {
                taskPouCall = iTaskPOUCall;
                return true;
            }
            return false;
        }
        #endregion Application and Tasks
    }
}
