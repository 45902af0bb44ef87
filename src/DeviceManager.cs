/*
 * Keeps the IO-Link channel parameters of devices in a CoDeSys project in line with the channel
 * lists held by the device manager. It also pushes device manager project data to editor pages and
 * writes the device manager project file at download time. IoChannelsHelper reads channels from a
 * device's host connector or from its device description, compares them field by field, and
 * rewrites the host parameter set when they differ. ProjectFileHandler hooks the after-download
 * event, and OfflineBootApplicationFilesProvider writes the file beside an offline boot
 * application. EditorsHelper walks the object tree recursively to find device manager editor pages
 * and forward updates to them.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Messages;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.Core.Online;

using _3S.CoDeSys.DeviceEditor;
using _3S.CoDeSys.DeviceObject;

using _3S.CoDeSys.MessageService;
using _3S.CoDeSys.Online;
using _3S.CoDeSys.OnlineCommands;
using _3S.CoDeSys.Utilities;
using Galvitec.DeviceManager;

namespace Galvitec.DeviceManager
{
    #region IOChannelHelper

    public static partial class IoChannelsHelper
    {
        /// <summary>
        /// Device identification type that marks a device as having IO channels.
        /// CheckIoChannelsChanged returns early for every other type, and UpdateIoChannelsRecursive
        /// descends into the children of those devices instead.
        /// </summary>
        private const int IoLinkMasterDeviceType = 61444;
        /// <summary>
        /// Inclusive parameter ID range scanned for IO channels, 0x01000001 through 0x01001000.
        /// That is 4096 candidate IDs, probed one by one on every read, clear and sync.
        /// </summary>
        private const long ParameterIdMinimum = 0x01000001L;
        private const long ParameterIdMaximum = 0x01001000L;

        /// <summary>
        /// Checks whether the IO channels were changed.
        /// </summary>
        /// <param name="projectHandle">The handle of the project.</param>
        /// <param name="deviceCodesysProject">The device in the project.</param>
        /// <param name="deviceDeviceManagerProject">The device in .wmdevicemanager.</param>
        /// <param name="ioChannelsOld">The old IO channels. Is null, if no changes were made.</param>
        /// <param name="ioChannelsNew">The new IO channels. Is null, if no changes were made.</param>
        /// <returns>True if the IO channels were changed, false otherwise.</returns>
        public static bool CheckIoChannelsChanged(int projectHandle, CdsDeviceObject deviceCodesysProject, CdsDeviceReference deviceDeviceManagerProject, out LList<CdsIoChannel> ioChannelsOld, out LList<CdsIoChannel> ioChannelsNew)
        {
            // Both out lists start null, so an early return leaves them null. ioChannelsOld is
            // only set once the type check passes.
            ioChannelsOld = ioChannelsNew = null;

            // Get the device
            IMetaObject metaDevice = APEnvironment.Engine.EditorManager.GetEditors(projectHandle, deviceCodesysProject.ObjectGuid) is IEditor[] editors && editors.Length > 0 ? editors[0].GetObjectToRead() : APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, deviceCodesysProject.ObjectGuid);
            // The object comes from the first open editor when one exists; otherwise it is read
            // through the object manager. The explicit cast throws if the object is not a device.
            IDeviceObject device = (IDeviceObject)metaDevice.Object;

            // The device must be an IoLink master to have IO channels.
            if (device.DeviceIdentification.Type != IoLinkMasterDeviceType)
            {
                // A non-master device reports no change and leaves both out lists null.
                return false;
            }

            // The old IO channels always stored in the project.
            ioChannelsOld = GetIoChannelsFromDevice(device).Values.ToLList();

            // With no channel list in the device manager reference, the defaults from the
            // repository's device description become the expected set. Otherwise the reference's
            // own list is used.
            if (deviceDeviceManagerProject.IoChannels == null || deviceDeviceManagerProject.IoChannels.Count == 0)
            {
                var deviceDescription = APEnvironment.DeviceRepository.GetDevice(device.DeviceIdentification);

                if (deviceDescription != null)
                {
                    ioChannelsNew = GetIoChannelsFromDeviceDescription(deviceDescription).Values.ToLList();
                }
                else
                {
                    // An unknown device description yields an empty expected list. Any channel
                    // still on the device then counts as a change through the count check below.
                    ioChannelsNew = new LList<CdsIoChannel>();
                }
            }
            else
            {
                // Get the new IO channels.
                var channelsSortedDeviceDeviceManagerProject = new LSortedList<long, CdsIoChannel>();
                // Keying by ParameterId puts the new list in ascending ID order, like the
                // ascending ID scan that produced ioChannelsOld. The positional loop below
                // compares both lists entry by entry in this order.
                deviceDeviceManagerProject.IoChannels.ForEach(x => channelsSortedDeviceDeviceManagerProject.Add(x.ParameterId, x));
                ioChannelsNew = channelsSortedDeviceDeviceManagerProject.Values.ToLList();
            }

            // Any IO channels added or removed?
            if (ioChannelsOld.Count != ioChannelsNew.Count)
            {
                // A differing count is enough to report a change, so the per-field comparison is
                // skipped.
                return true;
            }

            for (var i = 0; i < ioChannelsOld.Count; i++)
            {
                // Entries at the same position are compared, so a single ID mismatch counts as
                // changed. For example, old IDs 0x01000001,0x01000002 against new
                // 0x01000001,0x01000003 is a change. DataType is compared case-insensitively;
                // every other field must match exactly.
                if (ioChannelsOld[i].ParameterId != ioChannelsNew[i].ParameterId
                    || ioChannelsOld[i].Name != ioChannelsNew[i].Name
                    || ioChannelsOld[i].Description != ioChannelsNew[i].Description
                    || ioChannelsOld[i].DataType.ToUpperInvariant() != ioChannelsNew[i].DataType.ToUpperInvariant()
                    || ioChannelsOld[i].ChannelType != ioChannelsNew[i].ChannelType
                    || ioChannelsOld[i].OfflineAccess != ioChannelsNew[i].OfflineAccess
                    || ioChannelsOld[i].OnlineAccess != ioChannelsNew[i].OnlineAccess)
                {
                    return true;
                }
            }

            // With no change, the new list is discarded to null, while ioChannelsOld still holds
            // the channels read from the device.
            ioChannelsNew = null;

            return false;
        }

        /// <summary>
        /// Reads the default channels from the first host connector with IoLinkPortInterface in a
        /// device description. If there is no such connector, it returns an empty dictionary.
        /// </summary>
        private static LDictionary<long, CdsIoChannel> GetIoChannelsFromDeviceDescription(IDeviceDescription devdesc)
        {
            LDictionary<long, CdsIoChannel> ioChannels = new LDictionary<long, CdsIoChannel>();

            foreach (IConnector connector in devdesc.Connectors)
            {
                if (connector.ConnectorRole == ConnectorRole.Host && connector.Interface == "IoLinkPortInterface")
                {
                    ioChannels = GetIoChannelsFromConnector(connector);
                    break;
                }
            }

            return ioChannels;
        }

        /// <summary>
        /// Same lookup as for the description, but on the project's device object, so it yields the
        /// channels currently configured there.
        /// </summary>
        private static LDictionary<long, CdsIoChannel> GetIoChannelsFromDevice(IDeviceObject device)
        {
            LDictionary<long, CdsIoChannel> ioChannels = new LDictionary<long, CdsIoChannel>();

            foreach (IConnector connector in device.Connectors)
            {
                if (connector.ConnectorRole == ConnectorRole.Host && connector.Interface == "IoLinkPortInterface")
                {
                    ioChannels = GetIoChannelsFromConnector(connector);
                    break;
                }
            }

            return ioChannels;
        }

        /// <summary>
        /// Probes every ID in the range and wraps each present host parameter in a CdsIoChannel
        /// keyed by its ID. Entries are inserted in ascending ID order.
        /// </summary>
        private static LDictionary<long, CdsIoChannel> GetIoChannelsFromConnector(IConnector connector)
        {
            LDictionary<long, CdsIoChannel> ioChannels = new LDictionary<long, CdsIoChannel>();

            for (var i = ParameterIdMinimum; i <= ParameterIdMaximum; i++)
            {
                if (connector.HostParameterSet.Contains(i))
                {
                    var parameter = connector.HostParameterSet.GetParameter(i);
                    ioChannels.Add(i, new CdsIoChannel(parameter));
                }
            }

            return ioChannels;
        }

        /// <summary>
        /// Goes recursively through all devices and checks for which one the IO chanels have changed.
        /// These devices will be changed accordingly.
        /// </summary>
        public static bool UpdateIoChannelsRecursive(int projectHandle, LList<CdsDeviceReference> devicesDeviceManagerProject, LList<CdsDeviceObject> devicesCodesysProject)
        {
            // Accumulates whether any device at this level or in a descended subtree was changed.
            var changedIoChannels = false;

            for (var i = 0; i < devicesDeviceManagerProject.Count; i++)
            {
                // Check for every device if the IO channels were changed. If yes, update the project.
                // If an updata was requested for an unknown project, stop the procedure.
                if (APEnvironment.Engine.Projects.PrimaryProject == null || APEnvironment.Engine.Projects.PrimaryProject.Handle != projectHandle)
                {
                    // Bails out when there is no primary project or it is a different project. The
                    // check runs before every device, and the call returns false even if earlier
                    // devices in this call were already updated.
                    return false;
                }

                var idDeviceManagerModule = devicesDeviceManagerProject[i].Guid;
                var nameDeviceManagerModule = devicesDeviceManagerProject[i].Name;
                // Looks up the project device whose Id or Name equals the reference's. References
                // with no matching project device are skipped.
                var deviceCodesysProject = devicesCodesysProject.Find(codesysDevice => codesysDevice.Id == idDeviceManagerModule || codesysDevice.Name == nameDeviceManagerModule);

                if (deviceCodesysProject != null)
                {
                    // The reference stores the type as a string, so the constant is compared as
                    // its decimal text.
                    if (devicesDeviceManagerProject[i].DeviceIdentificationType == IoLinkMasterDeviceType.ToString())
                    {
                        if (CheckIoChannelsChanged(projectHandle, deviceCodesysProject, devicesDeviceManagerProject[i], out var ioChannelsOld, out var ioChannelsNew))
                        {
                            // Passes the old and new lists of the matched device to the
                            // UpdateIoChannels overload that takes the project handle and object
                            // GUID.
                            UpdateIoChannels(projectHandle, deviceCodesysProject.ObjectGuid, ioChannelsOld, ioChannelsNew);
                            changedIoChannels = true;
                        }
                    }
                    else if (devicesDeviceManagerProject[i].Children != null)
                    {
                        // A non-master device is descended into by pairing the reference's
                        // children with the project device's ChildDevices. The children of master
                        // devices are not visited.
                        changedIoChannels |= UpdateIoChannelsRecursive(projectHandle, devicesDeviceManagerProject[i].Children, deviceCodesysProject.ChildDevices);
                    }
                }
            }

            return changedIoChannels;
        }

        /// <summary>
        /// Applies the change on the first connector whose Interface is IoLinkPortInterface. Unlike
        /// the readers above, it does not check the connector role.
        /// </summary>
        private static void UpdateIoChannels(IDeviceObject device, LList<CdsIoChannel> ioChannelsToRemove, LList<CdsIoChannel> ioChannelsToAdd)
        {
            foreach (IConnector connector in device.Connectors)
            {
                // Check if the device has the right type/interface
                if (connector.Interface == "IoLinkPortInterface")
                {
                    UpdateIoChannels(connector, ioChannelsToRemove, ioChannelsToAdd);
                    break;
                }
            }
        }
        /// <summary>
        /// BeginUpdate and EndUpdate bracket the rewrite when the parameter set implements
        /// IParameterSet5, and the finally block ends the update even if a removal or addition
        /// throws. The whole ID range is cleared before the new channels are added.
        /// </summary>
        private static void UpdateIoChannels(IConnector connector, LList<CdsIoChannel> ioChannelsToRemove, LList<CdsIoChannel> ioChannelsToAdd)
        {
            try
            {
                (connector.HostParameterSet as IParameterSet5)?.BeginUpdate();
                RemoveIoChannels(connector);
                AddIoChannels(connector, ioChannelsToAdd);
            }
            finally
            {
                (connector.HostParameterSet as IParameterSet5)?.EndUpdate();
            }
        }
        /// <summary>
        /// Removes exactly the IDs of the given channels and returns those IDs in input order.
        /// </summary>
        private static LList<long> RemoveIoChannels(IConnector connector, LList<CdsIoChannel> ioChannelsToRemove)
        {
            var ioChannelsRemoved = new LList<long>();

            foreach (var ioChannel in ioChannelsToRemove)
            {
                connector.HostParameterSet.RemoveParameter(ioChannel.ParameterId);
                ioChannelsRemoved.Add(ioChannel.ParameterId);
            }

            return ioChannelsRemoved;
        }
        /// <summary>
        /// Clears every parameter present in the ID range and returns the removed IDs in ascending
        /// order.
        /// </summary>
        private static LList<long> RemoveIoChannels(IConnector connector)
        {
            var ioChannelsRemoved = new LList<long>();

            for (var i = ParameterIdMinimum; i <= ParameterIdMaximum; i++)
            {
                if (connector.HostParameterSet.Contains(i))
                {
                    connector.HostParameterSet.RemoveParameter(i);
                    ioChannelsRemoved.Add(i);
                }
            }

            return ioChannelsRemoved;
        }
        /// <summary>
        /// Adds each channel and returns the added IDs in input order. If an ID appears twice in
        /// the input, the later entry replaces the earlier one because of the remove-before-add
        /// step.
        /// </summary>
        private static LList<long> AddIoChannels(IConnector connector, LList<CdsIoChannel> ioChannelsToAdd)
        {
            var ioChannelsAdded = new LList<long>();

            foreach (var ioChannel in ioChannelsToAdd)
            {
                // In case an IO channel with the same parameter ID already exists, remove it first.
                if (connector.HostParameterSet.Contains(ioChannel.ParameterId))
                {
                    connector.HostParameterSet.RemoveParameter(ioChannel.ParameterId);
                }

                connector.HostParameterSet.AddParameter(ioChannel.ParameterId, ioChannel.Name, ioChannel.OnlineAccess, ioChannel.OfflineAccess, ioChannel.ChannelType, ioChannel.DataType);
                ioChannelsAdded.Add(ioChannel.ParameterId);
            }

            return ioChannelsAdded;
        }

        /// <summary>
        /// Update the editor pages.
        /// </summary>
        /// <param name="editor">The editor whose pages will be updated.</param>
        public static void UpdateEditorPages(IEditor editor)
        {
            // Both casts use 'as' on the same editor object, so each is null if the editor lacks
            // that interface.
            IDeviceEditorFrame2 deviceEditorFrame2 = editor as IDeviceEditorFrame2;
            IParameterSetEditorFrame2 parameterSetEditorFrame2 = editor as IParameterSetEditorFrame2;

            // Only the first base device editor that hosts an IOMappingEditor page gets its pages
            // refreshed; the loop stops after it.
            foreach (var baseDeviceEditor in deviceEditorFrame2.BaseDeviceEditors)
            {
                bool containsIoChannelPage = false;

                foreach (var editorPage in baseDeviceEditor.Pages)
                {
                    if (editorPage is IEditorPageAppearance pageAppearance && pageAppearance.PageIdentifier == "IOMappingEditor")
                    {
                        containsIoChannelPage = true;
                        break;
                    }
                }

                if (containsIoChannelPage)
                {
                    parameterSetEditorFrame2.UpdatePages(baseDeviceEditor);
                    break;
                }
            }
        }

        /// <summary>
        /// Compares the device information in the device manager to the ones stored in the
        /// checked out codesys version of the device. If there are any changes and update
        /// will be performed to reflect the changes from the device manager in the .cds 
        /// </summary>
        /// <returns>Whether any changes were made.</returns>
        public static bool UpdateIoChannels(IDeviceObject device, DeviceManagerDeviceReference2 deviceDeviceManagerProject)
        {
            // Expected channels keyed by parameter ID. The dictionary stays empty when neither the
            // reference nor a device description supplies channels, and the sync below then
            // removes every channel in the range.
            LDictionary<long, CdsIoChannel> ioChannelsNew = new LDictionary<long, CdsIoChannel>();

            if (deviceDeviceManagerProject.ioChannels == null || deviceDeviceManagerProject.ioChannels.Length == 0)
            {
                var deviceDescription = APEnvironment.DeviceRepository.GetDevice(device.DeviceIdentification);
                if (deviceDescription != null)
                {
                    ioChannelsNew = GetIoChannelsFromDeviceDescription(deviceDescription);
                }
            }
            else
            {
                Array.ForEach(deviceDeviceManagerProject.ioChannels, x =>
                {
                    // The ID is parsed with long.TryParse defaults, and entries that fail are
                    // skipped silently. A hex string such as 0x01000001 fails and is dropped,
                    // while the decimal 16777217 is accepted.
                    if (long.TryParse(x.parameterId, out long parameterId))
                    {
                        ioChannelsNew.Add(parameterId, new CdsIoChannel(x));
                    }
                });
            }

            bool madeChanges = false;

            // Only the first host connector with IoLinkPortInterface is synced; the break after
            // the scan skips any further ones.
            foreach (IConnector connector in device.Connectors)
            {
                // Check if the device has the right type/interface
                if (connector.ConnectorRole == ConnectorRole.Host && connector.Interface == "IoLinkPortInterface")
                {
                    // Go thought the devices parameters and validate each channel paramater from 0x01000001 to 0x01001000
                    for (long i = ParameterIdMinimum; i <= ParameterIdMaximum; i++)
                    {
                        // Test if the parameter exists in the device
                        if (connector.HostParameterSet.Contains(i))
                        {
                            // Test if it exists in the IO channel list.
                            if (ioChannelsNew.ContainsKey(i))
                            {
                                // Ensure all fields are the same in the device as defined in the wmdevicemanager
                                var parameter = connector.HostParameterSet.GetParameter(i);
                                // The parameter is cast to IParameter10 to read ParamType, which
                                // is compared case-insensitively. It is rebuilt when its visible
                                // name, description, type, channel type or access rights differ.
                                // GetAccessRight(false) is compared with OfflineAccess and
                                // GetAccessRight(true) with OnlineAccess.
                                if (parameter.VisibleName != ioChannelsNew[i].Name || parameter.Description != ioChannelsNew[i].Description || ((IParameter10)parameter).ParamType.ToUpperInvariant() != ioChannelsNew[i].DataType.ToUpperInvariant() || parameter.ChannelType != ioChannelsNew[i].ChannelType || parameter.GetAccessRight(false) != ioChannelsNew[i].OfflineAccess || parameter.GetAccessRight(true) != ioChannelsNew[i].OnlineAccess)
                                {
                                    // If something doesn't match, remove the existing one and recreate it in the right format.
                                    connector.HostParameterSet.RemoveParameter(i);
                                    connector.HostParameterSet.AddParameter(ioChannelsNew[i].ParameterId, ioChannelsNew[i].Name, ioChannelsNew[i].OnlineAccess, ioChannelsNew[i].OfflineAccess, ioChannelsNew[i].ChannelType, ioChannelsNew[i].DataType);
                                    madeChanges = true;
                                }
                            }
                            else
                            {
                                // If the parameter exists in the device but not in the IO Channel list, remove it.
                                connector.HostParameterSet.RemoveParameter(i);
                                // A device parameter in the range with no expected entry is
                                // dropped.
                                madeChanges = true;
                            }
                        }
                        else
                        {
                            // If the parameter doesn't exist the device and is in the IO Channel list, add it.
                            if (ioChannelsNew.ContainsKey(i))
                            {
                                // Example: expected IDs {0x01000001, 0x01000003} against device
                                // IDs {0x01000001, 0x01000002}. This removes 0x01000002, adds
                                // 0x01000003, and compares 0x01000001 field by field.
                                connector.HostParameterSet.AddParameter(ioChannelsNew[i].ParameterId, ioChannelsNew[i].Name, ioChannelsNew[i].OnlineAccess, ioChannelsNew[i].OfflineAccess, ioChannelsNew[i].ChannelType, ioChannelsNew[i].DataType);
                                madeChanges = true;
                            }
                        }
                    }
                    break;
                }
            }

            // True if at least one parameter was removed, added or rebuilt. It is false when
            // nothing differed or the device has no matching connector.
            return madeChanges;
        }
    }
    #endregion   

    #region ProjectFileHandler

    /// <summary>
    /// Handles project files for the device manager after download.
    /// </summary>
    [TypeGuid("{AC862C7A-8A19-4E62-8B6C-258405D2CC26}")]
    [SystemInterface("Galvitec.DeviceManager.IProjectDownloadHandler")]
    public class ProjectFileHandler : ISystemInstanceRequiresInitialization
    {
        /// <summary>
        /// Name of the device manager project file that is deleted from the device after each
        /// application download.
        /// </summary>
        private const string DeviceManagerProjectFileName = "wmdevicemanager.prj";

        /// <summary>
        /// Subscribes once all system instances exist. The cast assumes the online manager
        /// implements IOnlineManager8.
        /// </summary>
        public void OnAllSystemInstancesAvailable()
        {
            ((IOnlineManager8)APEnvironment.OnlineMgr).AfterApplicationDownload2 += OnAfterDownload2;
        }

        /// <summary>
        /// After a download, the project file is removed from the host device. The web view of the
        /// system bus child device is then asked to write its project file with a null path.
        /// </summary>
        static void OnAfterDownload2(object sender, OnlineEventArgs e)
        {
            if (APEnvironment.Engine.Projects.PrimaryProject == null)
            {
                return;
            }

            // Resolves the host device stub of the downloaded object in the primary project, which
            // the check above ensures is open.
            var stub = ObjectsHelper.GetHostStub(APEnvironment.Engine.Projects.PrimaryProject.Handle, e.GuidObject);
            ProjectFileHelper.DeleteProjectFileFromDevice(stub.ObjectGuid, DeviceManagerProjectFileName);

            var device = ObjectsHelper.GetChildSystemBusDevice(stub.ProjectHandle, stub.ObjectGuid);
            // Without a system bus child device, the file is still deleted but nothing is
            // rewritten.
            if (device == null)
            {
                return;
            }

            var webview2 = APEnvironment.DevicesChangeHandler.GetWebView2(device.MetaObject.ProjectHandle, device.MetaObject.ObjectGuid);
            webview2.WriteProjectFile(null);
        }
    }
    #endregion
}

namespace Galvitec.DeviceManager
{
    /// <summary>
    /// Writes the device manager project file beside an offline boot application, but only for the
    /// application that is the host device's IO application.
    /// </summary>
    [TypeGuid("{BBB0AADF-3599-4D03-9661-F76B53B93C59}")]
    public class OfflineBootApplicationFilesProvider : IOfflineBootApplicationFilesProvider
    {
        private const string DeviceManagerProjectFileName = "wmdevicemanager.prj";

        public void CreateOfflineBootApplicationFiles(int projectHandle, Guid applicationGuid, string path)
        {
            var stub = ObjectsHelper.GetHostStub(projectHandle, applicationGuid);

            var deviceInfo = APEnvironment.ObjectMgr.GetObjectToRead(stub.ProjectHandle, stub.ObjectGuid).Object as IDeviceObject2;

            // Applications other than the device's IO application, and drivers without
            // IDriverInfo2, produce no file.
            if (!(deviceInfo.DriverInfo is IDriverInfo2 driverInfo2 && driverInfo2.IoApplication == applicationGuid))
            {
                return;
            }

            var device = ObjectsHelper.GetChildSystemBusDevice(projectHandle, stub.ObjectGuid);
            if(device == null)
            {
                return;
            }

            try
            {
                // The file goes into the directory of the given path. For example, boot\app.app
                // yields boot\wmdevicemanager.prj.
                var gatewayProjectFile = Path.Combine(Path.GetDirectoryName(path), DeviceManagerProjectFileName);

                var webview2 = APEnvironment.DevicesChangeHandler.GetWebView2(projectHandle, device.MetaObject.ObjectGuid);
                webview2.WriteProjectFile(gatewayProjectFile);
            }
            catch (Exception ex)
            {
                // Failures in building the path or writing the file are reported as an error
                // message for the system bus device instead of being rethrown.
                APEnvironment.MessageStorage.AddMessage(DeviceManagerMessageCategory.Instance, new DeviceManagerMessage(ex.Message, Severity.Error, projectHandle, device.MetaObject.ObjectGuid));
            }
        }
    }
}

namespace Galvitec.DeviceManager
{
    #region EditorsHelper

    /// <summary>
    /// Recursive helpers that push data into the device manager editor pages of a device and all
    /// its descendants, plus lookups of specific page types within an open device editor.
    /// </summary>
    public static class EditorsHelper
    {
        /// <summary>
        /// Updates all connectors editor pages.
        /// </summary>
        /// <param name="projectHandle">The project handle.</param>
        /// <param name="deviceGuid">The device handle.</param>
        /// <param name="ignoreDeviceGuid">The device handle of the device that doesn't need to be updated because it was the source of the change.</param>
        /// <param name="project">The project .wmdevicemanager-file to update.</param>
        /// <param name="webBrowser">The web browser of the device that changed the project originally</param>
        public static void UpdateProjectInConnectorEditorPages(int projectHandle, Guid deviceGuid, Guid ignoreDeviceGuid, string project, AbstractWebView2Wrapper webBrowser)
        {
            // First update our corresponding pages
            if (deviceGuid != ignoreDeviceGuid && APEnvironment.Engine.EditorManager.GetEditors(projectHandle, deviceGuid) is IEditor[] editors && editors.Length > 0 && GetDeviceManagerConnectorEditorPage(editors[0]) is IDeviceManagerEditorPage deviceManagerConnectorEditorPage)
            {
                // The source device itself is skipped, but its children are still visited below,
                // because the recursion passes ignoreDeviceGuid on unchanged.
                deviceManagerConnectorEditorPage.UpdateProject(project, webBrowser);
            }

            // Then go through all children
            foreach (var item in APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, deviceGuid).SubObjectGuids)
            {
                UpdateProjectInConnectorEditorPages(projectHandle, item, ignoreDeviceGuid, project, webBrowser);
            }
        }

        /// <summary>
        /// Updates all connectors editor pages' controllerIdText for gateways.
        /// </summary>
        /// <param name="projectHandle">The project handle.</param>
        /// <param name="deviceGuid">The device handle.</param>
        /// <param name="deviceId">The device id.</param>
        public static void UpdateControllerInConnectorEditorPages(int projectHandle, Guid deviceGuid, string deviceId)
        {
            // First update our corresponding pages
            if (APEnvironment.Engine.EditorManager.GetEditors(projectHandle, deviceGuid) is IEditor[] editors && editors.Length > 0 && GetDeviceManagerConnectorEditorPage(editors[0]) is IDeviceManagerEditorPage deviceManagerConnectorEditorPage)
            {
                // Unlike the project update, no device is excluded; every open device manager page
                // in the subtree gets the same controller id.
                deviceManagerConnectorEditorPage.SetController(deviceId);
            }

            // Then go through all children
            foreach (var item in APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, deviceGuid).SubObjectGuids)
            {
                UpdateControllerInConnectorEditorPages(projectHandle, item, deviceId);
            }
        }
        /// <summary>
        /// Pushes the task configuration and IO application GUID to the open device manager page of
        /// each device in the subtree, visiting a device before its children.
        /// </summary>
        public static void UpdateTaskConfigurationInConnectorEditorPages(int projectHandle, Guid deviceGuid, Guid guidIoApp, string taskConfig)
        {
            // First update our corresponding pages
            if (APEnvironment.Engine.EditorManager.GetEditors(projectHandle, deviceGuid) is IEditor[] editors && editors.Length > 0 && GetDeviceManagerConnectorEditorPage(editors[0]) is IDeviceManagerEditorPage deviceManagerConnectorEditorPage)
            {
                deviceManagerConnectorEditorPage.SetTaskConfiguration(taskConfig, guidIoApp);
            }

            // Then go through all children
            foreach (var item in APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, deviceGuid).SubObjectGuids)
            {
                UpdateTaskConfigurationInConnectorEditorPages(projectHandle, item, guidIoApp, taskConfig);
            }
        }

        /// <summary>
        /// Returns the first page of any base device editor that implements the test adapter
        /// interface. Returns null when the editor is not a device editor frame or has no such
        /// page.
        /// </summary>
        public static IDeviceManagerEditorTestAdapter GetDeviceManagerEditorTestAdapter(IEditor editor)
        {
            if (editor is IDeviceEditorFrame2 deviceEditorFrame2)
            {
                foreach (var deviceEditor in deviceEditorFrame2.BaseDeviceEditors)
                {
                    foreach (var page in deviceEditor.Pages)
                    {
                        if (page is IDeviceManagerEditorTestAdapter deviceManagerEditorTestAdapter)
                        {
                            return deviceManagerEditorTestAdapter;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search for an error page, but starting from the project handle and device GUID and
        /// looking only at the first open editor.
        /// </summary>
        public static IDeviceManagerErrorPage GetDeviceManagerErrorPage(int projectHandle, Guid deviceGuid)
        {
            if (APEnvironment.Engine.EditorManager.GetEditors(projectHandle, deviceGuid) is IEditor[] editors && editors.Length > 0 && editors[0] is IDeviceEditorFrame2 deviceEditorFrame2)
            {
                foreach (var deviceEditor in deviceEditorFrame2.BaseDeviceEditors)
                {
                    foreach (var page in deviceEditor.Pages)
                    {
                        if (page is IDeviceManagerErrorPage deviceManagerErrorPage)
                        {
                            return deviceManagerErrorPage;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Used by the update helpers above. Per device, only the first matching page in the first
        /// open editor is updated.
        /// </summary>
        public static IDeviceManagerEditorPage GetDeviceManagerConnectorEditorPage(IEditor editor)
        {
            if (editor is IDeviceEditorFrame2 deviceEditorFrame2)
            {
                foreach (var deviceEditor in deviceEditorFrame2.BaseDeviceEditors)
                {
                    foreach (var page in deviceEditor.Pages)
                    {
                        if (page is IDeviceManagerEditorPage deviceManagerConnectorEditorPage)
                        {
                            return deviceManagerConnectorEditorPage;
                        }
                    }
                }
            }

            return null;
        }
    }
    #endregion
}
