using System;
using System.Xml;

using _3S.CoDeSys;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Provides helper methods to manage the data of the IO-Link system bus for the device manager. 
    /// </summary>
    public static class SystemBusDataHelper
    {
        #region public methods

        /// <summary>
        /// Gets the IO-Link data for the project from the specified device object.
        /// </summary>
        /// <param name="projectHandle">The handle of the project.</param>
        /// <param name="systemBusGuid">The GUID of the system bus.</param>
        /// <param name="project">The deploy data for the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        /// <param name="taskConfigCrc">The CRC of the task configuration for the system bus.</param>
        /// <param name="ioAppGuid">The GUID of the IEC application that accesses the IO devices.</param>
        /// <param name="syncTaskGuid">The GUID of the task that updates the IEC variable mapping.</param>
        /// <returns><c>True</c> if the deploy data could be found.</returns>
        public static bool GetProject(int projectHandle, Guid systemBusGuid, out string project, out string config,
            out uint taskConfigCrc, out Guid ioAppGuid, out Guid syncTaskGuid)
        {
            // A null object or one that is not a device falls through to the empty defaults below
            // instead of throwing.
            IDeviceObject systemBusDevice = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, systemBusGuid).Object as IDeviceObject;
            if (systemBusDevice != null) {
                return SystemBusDataHelper.GetProject(systemBusDevice, out project, out config, out taskConfigCrc, out ioAppGuid, out syncTaskGuid);
            }
            project = string.Empty;
            config = string.Empty;
            taskConfigCrc = 0;
            ioAppGuid = Guid.Empty;
            syncTaskGuid = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Gets the IO-Link data for the project from the specified device object.
        /// </summary>
        /// <param name="device">The IO-Link system bus.</param>
        /// <param name="project">The deploy data for the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        /// <param name="taskConfigCrc">The CRC of the task configuration for the system bus.</param>
        /// <param name="ioAppGuid">The GUID of the IEC application that accesses the IO devices.</param>
        /// <param name="syncTaskGuid">The GUID of the task that updates the IEC variable mapping.</param>
        /// <returns><c>True</c> if the deploy data could be found.</returns>
        public static bool GetProject(IDeviceObject device, out string project, out string config,
            out uint taskConfigCrc, out Guid ioAppGuid, out Guid syncTaskGuid)
        {
            // Only the first "DeviceManager" item that parses is read; if its XML is malformed the
            // catch skips it and the loop tries any later item with the same name.
            foreach (ICustomItem item in device.CustomItems) {
                if (item.Name == "DeviceManager") {
                    XmlDocument xml = new XmlDocument();
                    try {
                        xml.LoadXml(item.Data);
                        XmlNode projectNode = xml.DocumentElement["Project"];
                        // A missing Project element yields null here, not an empty string, and
                        // makes the method return false even though config and the task values are
                        // set.
                        project = projectNode != null ? projectNode.InnerText : null;
                        XmlNode configNode = xml.DocumentElement["Config"];
                        config = configNode != null ? configNode.InnerText : null;
                        XmlNode taskConfigNode = xml.DocumentElement["TaskConfig"];
                        if (taskConfigNode != null) {
                            // A missing attribute throws on .Value and drops into the catch; a
                            // present but unparsable value leaves the out parameter at its default
                            // (0 or Guid.Empty) because TryParse always assigns it.
                            uint.TryParse(taskConfigNode.Attributes["crc"].Value, out taskConfigCrc);  // Do not validate
                            Guid.TryParse(taskConfigNode.Attributes["ioApp"].Value, out ioAppGuid);   // Do not validate
                            Guid.TryParse(taskConfigNode.Attributes["syncTask"].Value, out syncTaskGuid);   // Do not validate
                        } else {
                            taskConfigCrc = 0;
                            ioAppGuid = Guid.Empty;
                            syncTaskGuid = Guid.Empty;
                        }
                        // Success depends only on the Project element; Config and TaskConfig are
                        // optional.
                        return projectNode != null;
                    } catch { /* ignore */ }
                }
            }
            // Reached when no custom item matches or every match failed to parse; all outputs get
            // empty defaults so callers can compare them without null checks.
            project = string.Empty;
            config = string.Empty;
            taskConfigCrc = 0;
            ioAppGuid = Guid.Empty;
            syncTaskGuid = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Updates the data for the project on the specified system bus device object.
        /// </summary>
        /// <param name="projectHandle">The handle of the project.</param>
        /// <param name="systemBusGuid">The GUID of the system bus.</param>
        /// <param name="project">The deploy data for the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        /// <param name="projectCrc">The CRC of the project to log.</param>
        /// <param name="webBrowser">The diagnostics panel.</param>
        public static void UpdateProject(int projectHandle, Guid systemBusGuid, string project, string config, uint projectCrc, AbstractWebView2Wrapper webBrowser)
        {
            string prevProject, prevConfig;
            uint prevTaskConfigCrc;
            Guid prevIoAppGuid;
            Guid prevSyncTaskGuid;
            SystemBusDataHelper.GetProject(projectHandle, systemBusGuid, out prevProject, out prevConfig, out prevTaskConfigCrc,
                out prevIoAppGuid, out prevSyncTaskGuid);

            // Only a changed project triggers a write; a changed config alone is ignored by this
            // overload, and the previous task CRC, IO application and sync task are carried over
            // unchanged.
            if (project != prevProject) {
                IMetaObject metaObject = null;
                try {
                    // The object is opened for modification only when something changed, which
                    // avoids marking the project as modified on no-op updates.
                    metaObject = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, systemBusGuid);
                    IDeviceObject systemBusDevice = (IDeviceObject)metaObject.Object;
                    if (APEnvironment.DevicesChangeHandler.MeasureTimeIoLinkChanged && webBrowser != null && webBrowser.Messages != null) {
                        webBrowser.Messages.Add(string.Format("      - Update project in device object CRC {0}", projectCrc));
                    }
                    SystemBusDataHelper.UpdateProject(systemBusDevice, project, config, prevTaskConfigCrc, prevIoAppGuid, prevSyncTaskGuid);
                } finally {
                    //If the object was cast to a writeable one, commit the modifications
                    if (metaObject != null) {
                        // Runs even if the update threw, so an object opened for modification is
                        // always handed back to the object manager.
                        APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the deploy data for the project on the specified system bus device object.
        /// </summary>
        /// <param name="projectHandle">The handle of the project.</param>
        /// <param name="systemBusGuid">The GUID of the system bus.</param>
        /// <param name="project">The deploy data for the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        /// <param name="syncTaskGuid">The GUID of the task that updates the IEC variable mapping.</param>
        public static void UpdateProject(int projectHandle, Guid systemBusGuid, string project, string config, Guid syncTaskGuid)
        {
            string prevProject, prevConfig;
            uint prevTaskConfigCrc;
            Guid prevIoAppGuid;
            Guid prevSyncTaskGuid;
            SystemBusDataHelper.GetProject(projectHandle, systemBusGuid, out prevProject, out prevConfig, out prevTaskConfigCrc, out prevIoAppGuid,
                out prevSyncTaskGuid);

            // The task CRC and IO application are not compared here because this overload keeps
            // their previous stored values.
            // A blank config is not stored and reads back as null, so null and empty count as equal.
            if (project != prevProject || (config ?? string.Empty) != (prevConfig ?? string.Empty) ||
                syncTaskGuid != prevSyncTaskGuid) {
                IMetaObject metaObject = null;
                try {
                    metaObject = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, systemBusGuid);
                    SystemBusDataHelper.UpdateProject(
                        (IDeviceObject)metaObject.Object, project, config, prevTaskConfigCrc, prevIoAppGuid, syncTaskGuid);
                } finally {
                    //If the object was cast to a writeable one, commit the modifications
                    if (metaObject != null) {
                        APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the deploy data for the project on the specified system bus device object.
        /// </summary>
        /// <param name="projectHandle">The handle of the project.</param>
        /// <param name="systemBusGuid">The GUID of the system bus.</param>
        /// <param name="project">The deploy data for the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        /// <param name="taskConfigCrc">The CRC of the task configuration for the system bus.</param>
        /// <param name="ioAppGuid">The GUID of the IEC application that accesses the IO devices.</param>
        /// <param name="syncTaskGuid">The GUID of the task that updates the IEC variable mapping.</param>
        public static void UpdateProject(int projectHandle, Guid systemBusGuid, string project, string config,
            uint taskConfigCrc, Guid ioAppGuid, Guid syncTaskGuid)
        {
            string prevProject, prevConfig;
            uint prevTaskConfigCrc;
            Guid prevIoAppGuid;
            Guid prevSyncTaskGuid;
            SystemBusDataHelper.GetProject(projectHandle, systemBusGuid, out prevProject, out prevConfig, out prevTaskConfigCrc,
                out prevIoAppGuid, out prevSyncTaskGuid);

            // Any difference in the five stored values rewrites the custom item and the size and
            // CRC parameters; if none differ the device object is left untouched.
            if (project != prevProject || (config ?? string.Empty) != (prevConfig ?? string.Empty) ||
                taskConfigCrc != prevTaskConfigCrc || ioAppGuid != prevIoAppGuid || syncTaskGuid != prevSyncTaskGuid) {
                IMetaObject metaObject = null;
                try {
                    metaObject = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, systemBusGuid);
                    SystemBusDataHelper.UpdateProject(
                        (IDeviceObject)metaObject.Object, project, config, taskConfigCrc, ioAppGuid, syncTaskGuid);
                } finally {
                    //If the object was cast to a writeable one, commit the modifications
                    if (metaObject != null) {
                        APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the deploy data for the project on the specified system bus device object.
        /// </summary>
        /// <param name="systemBusDevice">The system bus device object.</param>
        /// <param name="project">The deploy data for the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        /// <param name="taskConfigCrc">The CRC of the task configuration for the system bus.</param>
        /// <param name="ioAppGuid">The GUID of the IEC application that accesses the IO devices.</param>
        /// <param name="syncTaskGuid">The GUID of the task that updates the IEC variable mapping.</param>
        public static void UpdateProject(IDeviceObject systemBusDevice, string project, string config,
            uint taskConfigCrc, Guid ioAppGuid, Guid syncTaskGuid)
        {
            // The custom item is written first and the connector parameters after, so both always
            // describe the same call's data.
            UpdateProjectCustomItemInSystemBusDevice(systemBusDevice, project, config, taskConfigCrc, ioAppGuid, syncTaskGuid);
            if (SupportsNewDeployData(systemBusDevice)) {
                string deployString = config != null ? config : String.Empty;
                UpdateProjectParameter(systemBusDevice, deployString);
            }
            else {
                string deployString = project != null ? project : String.Empty;
                UpdateProjectParameter(systemBusDevice, deployString);
            }
        }

        /// <summary>
        /// Updates the configuration on the specified system bus device.
        /// </summary>
        /// <param name="projectHandle">The handle of the project.</param>
        /// <param name="systemBusGuid">The GUID of the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        public static void UpdateConfiguration(int projectHandle, Guid systemBusGuid, string config)
        {
            string prevProject, prevConfig;
            uint prevTaskConfigCrc;
            Guid prevIoAppGuid, prevSyncTaskGuid;
            SystemBusDataHelper.GetProject(projectHandle, systemBusGuid, out prevProject, out prevConfig, out prevTaskConfigCrc,
                out prevIoAppGuid, out prevSyncTaskGuid);

            if ((config ?? string.Empty) != (prevConfig ?? string.Empty)) {
                IMetaObject metaObject = null;
                try {
                    metaObject = APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, systemBusGuid);
                    SystemBusDataHelper.UpdateProject(
                        (IDeviceObject)metaObject.Object, prevProject, config, prevTaskConfigCrc, prevIoAppGuid, prevSyncTaskGuid);
                } finally {
                    //If the object was cast to a writeable one, commit the modifications
                    if (metaObject != null) {
                        APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
                    }
                }
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Updates the project in the IO-Link system bus custom item.
        /// </summary>
        /// <param name="systemBusDevice">The IO-Link system bus device object.</param>
        /// <param name="project">The deploy data for the system bus.</param>
        /// <param name="config">The configuration data for the system bus.</param>
        /// <param name="taskConfigCrc">The CRC of the task configuration for the system bus.</param>
        /// <param name="ioAppGuid">The GUID of the IEC application that accesses the IO devices.</param>
        /// <param name="syncTaskGuid">The GUID of the task that updates the IEC variable mapping.</param>
        private static void UpdateProjectCustomItemInSystemBusDevice(IDeviceObject systemBusDevice, string project, string config,
            uint taskConfigCrc, Guid ioAppGuid, Guid syncTaskGuid)
        {
            // Find and remove the existing custom item.
            ICustomItem oldCustomItem = null;
            // Only the first item named "DeviceManager" is removed, so any duplicates already
            // present stay in the list.
            foreach (ICustomItem item in systemBusDevice.CustomItems) {
                if (item.Name == "DeviceManager") {
                    oldCustomItem = item;
                    break;
                }
            }
            if (oldCustomItem != null) {
                ((ICustomItemList2)systemBusDevice.CustomItems).Remove(oldCustomItem);
            }
            // Add the custom item for the IO-Link configuration
            if (!string.IsNullOrWhiteSpace(config)) {
                ((ICustomItemList2)systemBusDevice.CustomItems).Add(
                    String.Format(@"<DeviceManager><Project><![CDATA[{0}]]></Project><Config><![CDATA[{1}]]></Config>" +
                        @"<TaskConfig crc=""{2}"" ioApp=""{3}"" syncTask=""{4}"" /></DeviceManager>",
                    project, config, taskConfigCrc, ioAppGuid, syncTaskGuid), -1);
            } else {
                ((ICustomItemList2)systemBusDevice.CustomItems).Add(
                    String.Format(@"<DeviceManager><Project><![CDATA[{0}]]></Project>" +
                        @"<TaskConfig crc=""{1}"" ioApp=""{2}"" syncTask=""{3}"" /></DeviceManager>",
                    project, taskConfigCrc, ioAppGuid, syncTaskGuid), -1);
            }
        }

        /// <summary>
        /// Updates the project in the IO-Link system bus device.
        /// </summary>
        /// <param name="systemBusDevice">The IO-Link system bus device object.</param>
        /// <param name="deployData">The deploy data for the system bus.</param>
        private static void UpdateProjectParameter(IDeviceObject systemBusDevice, string deployData)
        {
            // Only the first connector with the IoModuleInterface interface is updated; a device
            // without one gets no size or CRC parameter.
            foreach (IConnector connector in systemBusDevice.Connectors) {
                // Find the IO module interface connector
                if (connector.Interface == "IoModuleInterface") {
                    // Set the parameter values
                    UpdateProjectSizeParameter(connector, deployData);
                    UpdateProjectCrcParameter(connector, deployData);
                    break;
                }
            }
        }

        /// <summary>
        /// Helper function to set the value of the "External Connectors"\"IoModuleInterface"\"DeviceManagerProjectSize" parameter to the actual size of the deploy project XML.
        /// </summary>
        /// <param name="connector">The IoModuleInterface Connector.</param>
        /// <param name="deployData">The deploy data for the system bus.</param>
        private static void UpdateProjectSizeParameter(IConnector connector, string deployData) {
            IParameter sizeParameter = null;
            // Parameter ID 2147483648 is 0x80000000; the CRC uses the next ID, 2147483649.
            if (connector.HostParameterSet.Contains(2147483648L)) {
                sizeParameter = connector.HostParameterSet.GetParameter(2147483648L);
            }
            if (sizeParameter == null) {
                sizeParameter = connector.HostParameterSet.AddParameter(2147483648L,
                    "DeviceManagerProjectSize", AccessRight.Read, AccessRight.Read, ChannelType.None, "std:UDINT");
            }
            // The size is the count of UTF-16 characters, which equals the byte count the CRC is
            // computed over only while the text is plain ASCII.
            sizeParameter.Value = deployData.Length.ToString();
        }

        /// <summary>
        /// Helper function to set the value of the "External Connectors"\"IoModuleInterface"\"DeviceManagerProjectCrc" parameter to the IEEE CRC-32 value of the deploy project XML.
        /// </summary>
        /// <param name="connector">The IoModuleInterface Connector.</param>
        /// <param name="deployData">The deploy data for the system bus.</param>
        private static void UpdateProjectCrcParameter(IConnector connector, string deployData) {
            IParameter crcParameter = null;
            if (connector.HostParameterSet.Contains(2147483649L)) {
                crcParameter = connector.HostParameterSet.GetParameter(2147483649L);
                // Update the data type of the parameter from UINT to UDINT
                if (crcParameter.BaseType != "UDINT") {
	                connector.HostParameterSet.RemoveParameter(2147483649L);
                    crcParameter = null;
                }
            }
            if (crcParameter == null) {
                crcParameter = connector.HostParameterSet.AddParameter(2147483649L,
                    "DeviceManagerProjectCrc", AccessRight.Read, AccessRight.Read, ChannelType.None, "std:UDINT");
            }
            // Non-ASCII characters become '?' in this encoding, so texts that differ only in such
            // characters get the same CRC.
            byte[] bytearr_data = System.Text.Encoding.ASCII.GetBytes(deployData);
            // A new instance is required per call because CRCSum keeps its running sum and has no
            // reset.
            CRCSum oCRCSum = new CRCSum();  // Use CRC32similar to ZIP32
            crcParameter.Value = oCRCSum.CRC32Finish(bytearr_data, bytearr_data.Length).ToString();
        }

        #endregion

        #region public static methods

        /// <summary>
        /// Gets if the Telsarel Devices DCP version of the specified project supports the deployment of the project itself instead of IO-Link configuration only.
        /// </summary>
        /// <param name="projectHandle">The handle of the project.</param>
        /// <param name="systemBusGuid">The GUID of the system bus.</param>
        /// <returns><c>True</c> if the version supports the deployment of the project itself.</returns>
        /// <remarks>The new deploy data functionality was introduced with version 2.0.0.0.</remarks>
        public static bool SupportsNewDeployData(int projectHandle, Guid systemBusGuid)
        {
            IMetaObject idObj = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, systemBusGuid);
            return SystemBusDataHelper.SupportsNewDeployData((IDeviceObject)idObj.Object);
        }

        /// <summary>
        /// Gets if the Telsarel Devices DCP version of the specified system bus object supports the deployment of the project itself instead of IO-Link configuration only.
        /// </summary>
        /// <param name="systemBusDevice">The system bus device object.</param>
        /// <returns><c>True</c> if the version supports the deployment of the project itself.</returns>
        /// <remarks>The new deploy data functionality was introduced with version 2.0.0.0.</remarks>
        public static bool SupportsNewDeployData(IDeviceObject systemBusDevice)
        {
            Version version = new Version(systemBusDevice.DeviceIdentification.Version);
            Version newDeployDataVersion = new Version("2.0.0.0");
            return version >= newDeployDataVersion;
        }

        /// <summary>
        /// Dumps the IO-Link configuration for the specified module.
        /// </summary>
        /// <param name="moduleDevice">The IO-Link module device.</param>
        /// <param name="filePath">The file to write to.</param>
        public static void DumpDeviceManagerCustomItem(IDeviceObject moduleDevice, string filePath)
        {
            try {
                foreach (ICustomItem item in moduleDevice.CustomItems) {
                    if (item.Name == "DeviceManager") {
                        AuthFile.WriteAllText(filePath, item.Data);
                        break;
                    }
                }
            } catch { /* ignore */ }
        }

        #endregion
    }
}
