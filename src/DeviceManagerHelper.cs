using System;
using System.Collections;
using System.Threading;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;
using _3S.CoDeSys.Core.Objects;

namespace Galvitec.DeviceManager
{
	public static class DeviceManagerHelper
	{
		#region PLC Methods

		/// <summary>
		/// Handles updating of the plc device object.
		/// </summary>
		/// <param name="plcDevice">The plc device object.</param>
		public static void HandlePlcDeviceUpdated(IDeviceObject plcDevice)
		{
			// Nothing to sync when the controller has no system bus child.
			IDeviceObject systemBusDevice = ObjectsHelper.GetChildSystemBusDevice(plcDevice.MetaObject.ProjectHandle, plcDevice.MetaObject.ObjectGuid);

			if (systemBusDevice == null)
			{
				return;
			}

			DeviceManagerWebView2Wrapper wrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
			wrapper.SetController(plcDevice.DeviceIdentification.Id);
			EditorsHelper.UpdateControllerInConnectorEditorPages(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid, plcDevice.DeviceIdentification.Id);
		}

		#endregion PLC Methods

		#region SystemBus Methods

		/// <summary>
		/// Handles adding of the system bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object being added.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		public static void HandleSystemBusDeviceAdding(IDeviceObject systemBusDevice, ObjectAddingEventArgs2 e2, ArrayList pastingObjects)
		{
			// Only one system bus is allowed below a controller.
			if (ObjectsHelper.GetChildSystemBusDevice(e2.ProjectHandle, e2.ParentObjectGuid) != null)
			{
				e2.Cancel(new InvalidOperationException(Properties.Resources.ErrorAddSystemBusDeviceMax1));
				return;
			}

			// A pasted or dropped system bus brings its modules along; their adding handlers leave
			// them to the tree until the compound action ends.
			if (e2.PastedObject != null)
			{
				if (APEnvironment.DevicesChangeHandler.InDragDropCompoundAction)
				{
					APEnvironment.DevicesChangeHandler.InDragDropSystemBusCompoundAction = true;
				}
				else
				{
					APEnvironment.DevicesChangeHandler.InPasteSystemBusCompoundAction = true;
				}
			}
		}

		/// <summary>
		/// Handles creation or pasting of the system bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="e2">The event argument.</param>
		public static void HandleSystemBusDeviceAdded(IDeviceObject systemBusDevice, ObjectAddedEventArgs2 e2)
		{
			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
			// Only a paste waits. A newly created bus gets no wait here.
			bool isPasting = e2.PastedObject != null;

			if (isPasting)
			{
				// Wait for initilization of the 'Device Manager'
				for (int index = 0; index < 10; index++)
				{
					if (managerWrapper.DeviceManagerProjectLoaded)
					{
						break;
					}
					else
					{
						Thread.Sleep(100);
						System.Windows.Forms.Application.DoEvents();
					}
				}
			}
		}

		/// <summary>
		/// Handles removing of the system bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		public static void HandleSystemBusDeviceRemoved(IDeviceObject systemBusDevice)
		{
			APEnvironment.DevicesChangeHandler.DeleteWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
		}

		/// <summary>
		/// Handles updating of the system bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		public static void HandleSystemBusDeviceUpdating(IDeviceObject systemBusDevice)
		{
			// These values are captured before the update and stored by object guid. The matching
			// Updated handler reads them and writes them back.
			string projectPath;
			string projectDescription;
			uint projectStatus;
			Guid taskConfigurationObjectGuid;
			Guid replacementTaskConfigurationObjectGuid;
			SystemBusDataHelper.GetProject(systemBusDevice, out projectPath, out projectDescription, out projectStatus, out taskConfigurationObjectGuid, out replacementTaskConfigurationObjectGuid);
			APEnvironment.DevicesChangeHandler.DeviceManagerDataOnDeviceUpdating[systemBusDevice.MetaObject.ObjectGuid] = new Tuple<string, string, uint, Guid, Guid>(projectPath, projectDescription, projectStatus, taskConfigurationObjectGuid, replacementTaskConfigurationObjectGuid);
		}

		/// <summary>
		/// Handles updating of the system bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		public static void HandleSystemBusDeviceUpdated(IDeviceObject systemBusDevice)
		{
			// The indexer expects the Updating handler to have stored an entry for this guid
			// first. The entry is removed after use.
			Tuple<string, string, uint, Guid, Guid> deviceManagerData = APEnvironment.DevicesChangeHandler.DeviceManagerDataOnDeviceUpdating[systemBusDevice.MetaObject.ObjectGuid];

			// Without task synchronization, the status and both task configuration guids are reset
			// to 0 and Guid.Empty.
			if (!TasksHelper.SupportsTaskSyncronization(systemBusDevice))
			{
				deviceManagerData = new Tuple<string, string, uint, Guid, Guid>(deviceManagerData.Item1, deviceManagerData.Item2, 0, Guid.Empty, Guid.Empty);
			}

			string projectDescription = deviceManagerData.Item2;

			// Targets without the new deploy data get an empty description.
			if (!SystemBusDataHelper.SupportsNewDeployData(systemBusDevice) && !string.IsNullOrWhiteSpace(deviceManagerData.Item2))
			{
				projectDescription = string.Empty;
			}

			SystemBusDataHelper.UpdateProject(systemBusDevice, deviceManagerData.Item1, projectDescription, deviceManagerData.Item3, deviceManagerData.Item4, deviceManagerData.Item5);
			APEnvironment.DevicesChangeHandler.DeviceManagerDataOnDeviceUpdating.Remove(systemBusDevice.MetaObject.ObjectGuid);

			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);

			// An empty description on a target with new deploy data makes the view write its
			// configuration back into the system bus device.
			if (SystemBusDataHelper.SupportsNewDeployData(systemBusDevice) && string.IsNullOrWhiteSpace(projectDescription))
			{
				managerWrapper.UpdateConfigurationInSystemBusDevice();
			}

			Guid taskConfigurationObjectGuid;
			string taskConfiguration = TasksHelper.GetTaskConfigurationString(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid, out taskConfigurationObjectGuid);
			managerWrapper.SetTaskConfiguration(taskConfiguration, taskConfigurationObjectGuid);
			EditorsHelper.UpdateTaskConfigurationInConnectorEditorPages(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid, taskConfigurationObjectGuid, taskConfiguration);
		}

		#endregion SystemBus Methods

		#region Module Methods

		/// <summary>
		/// Creates module device of the system bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		/// <param name="setupEntry">The setup entry.</param>
		private static void PasteModuleDevice(IDeviceObject systemBusDevice, ObjectAddingEventArgs2 e2, ArrayList pastingObjects, string setupEntry)
		{
			string pasteBeforeDeviceName = string.Empty;

			// In a compound paste, only the first module fixes the insert position and stores it
			// on the change handler. Later modules reuse it, so the whole pasted group lands
			// before the same device.
			if (APEnvironment.DevicesChangeHandler.InCompoundAction)
			{
				if (!APEnvironment.DevicesChangeHandler.InPasteCompoundAction)
				{
					APEnvironment.DevicesChangeHandler.InPasteCompoundAction = true;

					if (e2.PastedObject.PastePosition >= 0)
					{
						APEnvironment.DevicesChangeHandler.PasteBeforeDeviceName = ObjectsHelper.GetPasteBeforeDeviceName(systemBusDevice, e2.PastedObject.PastePosition);
					}
				}

				pasteBeforeDeviceName = APEnvironment.DevicesChangeHandler.PasteBeforeDeviceName;
			}
			else if (e2.Index >= 0)
			{
				pasteBeforeDeviceName = ObjectsHelper.GetPasteBeforeDeviceName(systemBusDevice, e2.Index);
			}

			// The tree insertion is always cancelled silently. The module is instead pasted
			// through the device manager view, which then updates the device tree itself.
			e2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
			LList<IDeviceObject> newObjects = new LList<IDeviceObject>();

			foreach (IPastedObject ipo in pastingObjects)
			{
				IDeviceObject obj = ipo.Object as IDeviceObject;

				if (obj != null)
				{
					newObjects.Add(obj);
				}
			}

			managerWrapper.PasteSystemBusModule(setupEntry, pasteBeforeDeviceName, newObjects);
		}

		/// <summary>
		/// Handles adding of the module device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="moduleDevice">The module device object being added.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		public static void HandleModuleDeviceAdding(IDeviceObject systemBusDevice, IDeviceObject moduleDevice, ObjectAddingEventArgs2 e2, ArrayList pastingObjects)
		{
			// Drag and drop and whole-bus pastes are handled elsewhere, so nothing is done here
			// for them.
			if (APEnvironment.DevicesChangeHandler.InDragDropCompoundAction || APEnvironment.DevicesChangeHandler.InPasteSystemBusCompoundAction)
			{
				return;
			}

			bool isModuleDevice = ModuleDataHelper.GetSetupEntry(moduleDevice, out var setupEntry);

			// If 'e2' has no 'PastedObject' the device is not pasted
			if (e2.PastedObject == null)
			{
				// Stop adding not supported modules
				if (!isModuleDevice)
				{
					e2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
				}

				return;
			}

			// A pasted module is recreated through the view when it has a setup entry; otherwise
			// it is cancelled in the tree.
			if (isModuleDevice && !string.IsNullOrWhiteSpace(setupEntry))
			{
				PasteModuleDevice(systemBusDevice, e2, pastingObjects, setupEntry);
				return;
			}

			e2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
		}

		/// <summary>
		/// Handles adding or pasting by undo of the module device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="moduleDevice">The module device object.</param>
		/// <param name="e2">The event argument.</param>
		public static void HandleModuleDeviceAddedByUndo(IDeviceObject systemBusDevice, IDeviceObject moduleDevice, ObjectAddedEventArgs2 e2)
		{
			// Only undo and redo replays are handled here. Normal adds go through the adding
			// handlers.
			if (!APEnvironment.ObjectMgr.GetUndoManager(systemBusDevice.MetaObject.ProjectHandle).InUndo)
			{
				return;
			}

			string setupEntry;

			if (!ModuleDataHelper.GetIdAndNameAndSetupEntry(moduleDevice, out var id, out var name, out setupEntry))
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(setupEntry))
			{
				return;
			}

			string pasteBeforeDeviceName = string.Empty;

			// The name is taken from the sibling after the new index. When the module is last
			// (index equals Length - 1) or the index is negative, the name stays empty, so the
			// module is appended. For example, with 4 children and index 2, it is inserted before
			// child 3.
			if (e2.Index > -1 && e2.Index < systemBusDevice.MetaObject.SubObjectGuids.Length - 1)
			{
				pasteBeforeDeviceName = ObjectsHelper.GetPasteBeforeDeviceName(systemBusDevice, e2.Index + 1);
			}

			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
			managerWrapper.PasteSystemBusModule(setupEntry, pasteBeforeDeviceName);
		}

		/// <summary>
		/// Handles moving by undo of the module device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="moduleDevice">The module device object.</param>
		/// <param name="e">The event argument.</param>
		public static void HandleModuleDeviceMoved(IDeviceObject systemBusDevice, IDeviceObject moduleDevice, ObjectMovedEventArgs e)
		{
			if (!APEnvironment.ObjectMgr.GetUndoManager(systemBusDevice.MetaObject.ProjectHandle).InUndo)
			{
				return;
			}

			string name, id, pasteBeforeDeviceName, setupEntry;

			if (!ModuleDataHelper.GetIdAndNameAndSetupEntry(moduleDevice, out id, out name, out setupEntry))
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(setupEntry))
			{
				return;
			}

			pasteBeforeDeviceName = string.Empty;

			// Same rule as for undo adding. The target is the sibling after NewIndex, or empty
			// (append) when the module is moved to the last slot.
			if (e.NewIndex > -1 && e.NewIndex < systemBusDevice.MetaObject.SubObjectGuids.Length - 1)
			{
				pasteBeforeDeviceName = ObjectsHelper.GetPasteBeforeDeviceName(systemBusDevice, e.NewIndex + 1);
			}

			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
			managerWrapper.MoveSystemBusModule(name, setupEntry, pasteBeforeDeviceName);
		}

		/// <summary>
		/// Handles dropping of the module device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="moduleDevice">The module device object.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		public static void HandleModuleDeviceDropped(IDeviceObject systemBusDevice, IDeviceObject moduleDevice, ObjectAddedEventArgs2 e2, ArrayList pastingObjects)
		{
			// Runs only for drag and drop of single modules. It does nothing when a whole system
			// bus is dragged or pasted.
			if (!APEnvironment.DevicesChangeHandler.InDragDropCompoundAction ||
				APEnvironment.DevicesChangeHandler.InDragDropSystemBusCompoundAction ||
				APEnvironment.DevicesChangeHandler.InPasteSystemBusCompoundAction)
			{
				return;
			}

			string setupEntry;

			if (!ModuleDataHelper.GetSetupEntry(moduleDevice, out setupEntry))
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(setupEntry))
			{
				return;
			}

			string pasteBeforeDeviceName = string.Empty;

			if (e2.Index > -1 && e2.Index < systemBusDevice.MetaObject.SubObjectGuids.Length - 1)
			{
				pasteBeforeDeviceName = ObjectsHelper.GetPasteBeforeDeviceName(systemBusDevice, e2.Index + 1);
			}

			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);

			LList<IDeviceObject> newObjects = new LList<IDeviceObject>();

			foreach (IPastedObject ipo in pastingObjects)
			{
				IDeviceObject obj = ipo.Object as IDeviceObject;

				if (obj != null)
				{
					newObjects.Add(obj);
				}
			}

			managerWrapper.DropSystemBusModule(setupEntry, pasteBeforeDeviceName, newObjects);
		}

		/// <summary>
		/// Handles removing of the module device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="moduleDevice">The module device object.</param>
		public static void HandleModuleDeviceRemoved(IDeviceObject systemBusDevice, IDeviceObject moduleDevice)
		{
			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);

			// Changes made while the view itself updates the device tree are ignored, so they are
			// not sent back to the view.
			if (managerWrapper.InUpdateDevicesInDeviceTree)
			{
				return;
			}

			managerWrapper.RemoveSystemBusModule(moduleDevice);
		}

		/// <summary>
		/// Handles renaming of the module device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="moduleDevice">The module device object.</param>
		/// <param name="oldName">The old name.</param>
		public static void HandleModuleDeviceRenamed(IDeviceObject systemBusDevice, IDeviceObject moduleDevice, string oldName)
		{
			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);

			if (managerWrapper.InUpdateDevicesInDeviceTree)
			{
				return;
			}

			managerWrapper.RenameSystemBusModule(moduleDevice, oldName);
		}

		#endregion Module Methods

		#region SubBus Methods

		/// <summary>
		/// Handles adding of the sub bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="subBusDevice">The sub bus device object.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		public static void HandleSubBusDeviceAdding(IDeviceObject systemBusDevice, IDeviceObject subBusDevice, ObjectAddingEventArgs2 e2, ArrayList pastingObjects)
		{
			// Drag and drop and whole-bus pastes are handled elsewhere, so nothing is done here
			// for them.
			if (APEnvironment.DevicesChangeHandler.InDragDropCompoundAction || APEnvironment.DevicesChangeHandler.InPasteSystemBusCompoundAction)
			{
				return;
			}

			bool isSubBusDevice = ModuleDataHelper.GetSetupEntry(subBusDevice, out var setupEntry);

			// If 'e2' has no 'PastedObject' the device is not pasted
			if (e2.PastedObject == null)
			{
				// Stop adding not supported modules
				if (!isSubBusDevice)
				{
					e2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
				}

				return;
			}

			// Handle adding of an IO-Link master module
			if (isSubBusDevice && subBusDevice.DeviceIdentification.Type == Constants.IOSUBBUS_TYPE)
			{
				HandleIoLinkMasterDeviceAdding(systemBusDevice, e2, pastingObjects, setupEntry);
			}

			// A pasted sub bus device is always cancelled in the tree. Any IO-Link master is
			// recreated through the view.
			e2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
		}

		/// <summary>
		/// Handles removing of the sub bus device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="e">The event arguments.</param>
		/// <param name="removingObjects">The list of removing objects.</param>
		public static void HandleSubBusDeviceRemoving(IDeviceObject systemBusDevice, ObjectRemovingEventArgs e, ArrayList removingObjects)
		{
			if (APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid).InUpdateDevicesInDeviceTree)
			{
				return;
			}

			if (removingObjects != null)
			{
				// The removal is allowed to go ahead only if one of this object's ancestors is
				// itself being removed. Removing the device alone is cancelled, so it is not
				// removed by itself.
				IMetaObjectStub parentMo = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);

				// Walks up to the root. The root is reached when ParentObjectGuid is Guid.Empty.
				while (parentMo.ParentObjectGuid != Guid.Empty)
				{
					parentMo = APEnvironment.ObjectMgr.GetMetaObjectStub(parentMo.ProjectHandle, parentMo.ParentObjectGuid);

					foreach (ISVNode node in removingObjects)
					{
						if (node.ObjectGuid == parentMo.ObjectGuid)
						{
							return;
						}
					}
				}
			}

			e.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
		}

		#endregion SubBus Methods

		#region SubBusSubDevice Methods

		/// <summary>
		/// Handles adding of the sub bus sub device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="subBusSubDevice">The sub bus sub device object.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		public static void HandleSubBusSubDeviceAdding(IDeviceObject systemBusDevice, IDeviceObject subBusSubDevice, ObjectAddingEventArgs2 e2, ArrayList pastingObjects)
		{
			// Port devices whose parent is in the same drag and drop set are skipped, because the
			// parent's own handling already covers them.
			if (APEnvironment.DevicesChangeHandler.InDragDropCompoundAction &&
				Array.FindAll(pastingObjects.ToArray(), match => (match as IPastedObject).ObjectGuid == e2.PastedObject.ParentSVNodeGuid).Length != 0)
			{
				return;
			}

			if (APEnvironment.DevicesChangeHandler.InPasteSystemBusCompoundAction)
			{
				return;
			}

			bool isSubBusSubDevice = ModuleDataHelper.GetSetupEntry(subBusSubDevice, out var setupEntry);

			// If 'e2' has no 'PastedObject' the device is not pasted
			if (e2.PastedObject == null)
			{
				// Stop adding not supported modules
				if (!isSubBusSubDevice)
				{
					e2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
				}

				return;
			}

			// Handle adding of an IO-Link port module
			if (isSubBusSubDevice && !string.IsNullOrWhiteSpace(setupEntry) && subBusSubDevice.DeviceIdentification.Type == Constants.IOSUBBUSPORT_TYPE)
			{
				HandleIoLinkPortDeviceAdding(systemBusDevice, e2, pastingObjects, setupEntry);
			}

			// A pasted port is always cancelled in the tree and recreated through the view when it
			// has a setup entry.
			e2.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));
		}

		/// <summary>
		/// Handles removing of the sub bus sub device object.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="subBusSubDevice">The sub bus sub device object.</param>
		/// <param name="e">The event argument.</param>
		/// <param name="removingObjects">The list of removing objects.</param>
		public static void HandleSubBusSubDeviceRemoving(IDeviceObject systemBusDevice, IDeviceObject subBusSubDevice, ObjectRemovingEventArgs e, ArrayList removingObjects)
		{
			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);

			if (managerWrapper.InUpdateDevicesInDeviceTree)
			{
				return;
			}

			if (removingObjects != null)
			{
				// Same ancestor check as for sub bus removal. If a parent is part of the removal,
				// this device goes with it and needs no separate handling.
				IMetaObjectStub parentMo = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, e.ObjectGuid);

				while (parentMo.ParentObjectGuid != Guid.Empty)
				{
					parentMo = APEnvironment.ObjectMgr.GetMetaObjectStub(parentMo.ProjectHandle, parentMo.ParentObjectGuid);

					foreach (ISVNode node in removingObjects)
					{
						if (node.ObjectGuid == parentMo.ObjectGuid)
						{
							return;
						}
					}
				}
			}

			// The tree removal is cancelled first. For ports, the removal is then carried out
			// through the device manager instead.
			e.Cancel(new SilentOperationCancelledException(new DeviceManagerException("")));

			if (subBusSubDevice.DeviceIdentification.Type == Constants.IOSUBBUSPORT_TYPE)
			{
				HandleIoLinkPortDeviceRemoving(systemBusDevice, subBusSubDevice);

				// During drag and drop, a removed port is pasted again under the drop target. This
				// makes the move a remove followed by a paste.
				if (APEnvironment.DevicesChangeHandler.InDragDropCompoundAction)
				{
					if (APEnvironment.DevicesChangeHandler.DropTargetGuid != Guid.Empty && ModuleDataHelper.GetSetupEntry(subBusSubDevice, out var subBusPortsDropObjectSetupEntry) && !string.IsNullOrWhiteSpace(subBusPortsDropObjectSetupEntry))
					{
						IMetaObject iMetaObject = APEnvironment.ObjectMgr.GetObjectToRead(e.ProjectHandle, APEnvironment.DevicesChangeHandler.DropTargetGuid);

						if (iMetaObject.Object is IDeviceObject newParentDevice)
						{
							ModuleDataHelper.GetIdAndName(e.ProjectHandle, iMetaObject.ObjectGuid, out _, out var newParentModuleName);

							LList<IDeviceObject> newObjects = new LList<IDeviceObject> { subBusSubDevice };
							IDeviceManagerEditorPage managerConnectorPage = null;
							// Editors are looked up for the drop target's parent. If a connector
							// page is open, it performs the paste, and the wrapper is not used.
							IEditor[] editors = APEnvironment.Engine.EditorManager.GetEditors(e.ProjectHandle, iMetaObject.ParentObjectGuid);

							if (editors.Length != 0)
							{
								managerConnectorPage = EditorsHelper.GetDeviceManagerConnectorEditorPage(editors[0]);
							}

							if (managerConnectorPage != null)
							{
								managerConnectorPage.PasteSystemBusModule(subBusPortsDropObjectSetupEntry, newParentModuleName);

								return;
							}

							managerWrapper.PasteSystemBusModule(subBusPortsDropObjectSetupEntry, newParentModuleName, newObjects);
						}
					}
				}
			}
		}

		#endregion SubBusSubDevice Methods

		#region IoLink Methods

		/// <summary>
		/// Handles adding of an IO-Link master module.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		/// <param name="setupEntry">Ths setup entry.</param>
		private static void HandleIoLinkMasterDeviceAdding(IDeviceObject systemBusDevice, ObjectAddingEventArgs2 e2, ArrayList pastingObjects, string setupEntry)
		{
			// Get the device manager module names.
			int projectHandle = systemBusDevice.MetaObject.ProjectHandle;
			IMetaObject deviceMetaObject = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, e2.ParentObjectGuid);
			// Only the first child of the new parent is read; module names are taken from that
			// child's sub objects, so the parent is expected to have at least one sub object.
			IDeviceObject ioMasterSubObject = (IDeviceObject)APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, deviceMetaObject.SubObjectGuids[0]).Object;
			IOrderedSubObjects orderedSubObjects = (IOrderedSubObjects)ioMasterSubObject;
			// The array is sized by the child count and filled by each child's ordered index, so a
			// child whose id and name cannot be read leaves a null entry at its position.
			string[] moduleNames = new string[ioMasterSubObject.MetaObject.SubObjectGuids.Length];

			foreach (Guid childGuid in ioMasterSubObject.MetaObject.SubObjectGuids)
			{
				int index = orderedSubObjects.GetChildIndex(childGuid);

				if (ModuleDataHelper.GetIdAndName(projectHandle, childGuid, out var _, out var moduleName))
				{
					moduleNames[index] = moduleName;
				}
			}

			LList<IDeviceObject> newObjects = new LList<IDeviceObject>();

			foreach (IPastedObject ipo in pastingObjects)
			{
				IDeviceObject obj = ipo.Object as IDeviceObject;

				if (obj != null)
				{
					newObjects.Add(obj);
				}
			}

			// Create devices
			for (int deviceIndex = 0; deviceIndex < pastingObjects.Count - 1; deviceIndex++)
			{
				string currentDeviceName = moduleNames[deviceIndex];
				string nextSetupEntry;

				if (ModuleDataHelper.GetSetupEntry((IDeviceObject)((IPastedObject)pastingObjects[deviceIndex + 1]).Object, out nextSetupEntry) && !string.IsNullOrWhiteSpace(nextSetupEntry))
				{
					IDeviceManagerEditorPage managerConnectorPage = null;
					IEditor[] editors = APEnvironment.Engine.EditorManager.GetEditors(e2.ProjectHandle, e2.ParentObjectGuid);

					if (editors.Length != 0)
					{
						managerConnectorPage = EditorsHelper.GetDeviceManagerConnectorEditorPage(editors[0]);
					}

					if (managerConnectorPage != null)
					{
						managerConnectorPage.PasteSystemBusModule(nextSetupEntry, currentDeviceName);
					}
					else
					{
						APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid).PasteSystemBusModule(nextSetupEntry, currentDeviceName, newObjects);
					}
				}
			}
		}

		/// <summary>
		/// Handles adding of an IO-Link port module.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="e2">The event argument.</param>
		/// <param name="pastingObjects">The list of pasting objects.</param>
		/// <param name="setupEntry">Ths setup entry.</param>
		private static void HandleIoLinkPortDeviceAdding(IDeviceObject systemBusDevice, ObjectAddingEventArgs2 e2, ArrayList pastingObjects, string setupEntry)
		{
			string pasteBeforeDeviceName = string.Empty;

			if (APEnvironment.DevicesChangeHandler.InCompoundAction)
			{
				if (!APEnvironment.DevicesChangeHandler.InPasteCompoundAction)
				{
					APEnvironment.DevicesChangeHandler.InPasteCompoundAction = true;

					if (APEnvironment.DevicesChangeHandler.InDragDropCompoundAction)
					{
						IMetaObject iMetaObject = APEnvironment.ObjectMgr.GetObjectToRead(e2.ProjectHandle, e2.ParentObjectGuid);
						IOrderedSubObjects orderedSubObjects = (IOrderedSubObjects)iMetaObject.Object;

						foreach (Guid childGuid in iMetaObject.SubObjectGuids)
						{
							int index = orderedSubObjects.GetChildIndex(childGuid);

							// For drag and drop, the insert name is the existing child at the drop
							// index, not the stored name. For a plain paste, the name of the
							// selected object is stored once and reused by later objects in the
							// same compound action.
							if (e2.Index == index)
							{
								ModuleDataHelper.GetIdAndName(e2.ProjectHandle, childGuid, out _, out pasteBeforeDeviceName);

								break;
							}
						}
					}
					else if (e2.PastedObject.PastePosition >= 0)
					{
						APEnvironment.DevicesChangeHandler.PasteBeforeDeviceName = ObjectsHelper.GetSelectedObjectDeviceName();
					}
				}

				// During drag and drop, the name resolved above is used. It is computed only on
				// the first object of the compound action, so later objects get an empty name.
				if (!APEnvironment.DevicesChangeHandler.InDragDropCompoundAction)
				{
					pasteBeforeDeviceName = APEnvironment.DevicesChangeHandler.PasteBeforeDeviceName;
				}
			}
			else if (e2.Index >= 0)
			{
				pasteBeforeDeviceName = ObjectsHelper.GetSelectedObjectDeviceName();
			}

			LList<IDeviceObject> newObjects = new LList<IDeviceObject>();

			foreach (IPastedObject ipo in pastingObjects)
			{
				IDeviceObject obj = ipo.Object as IDeviceObject;

				if (obj != null)
				{
					newObjects.Add(obj);
				}
			}

			IDeviceManagerEditorPage managerConnectorPage = null;
			IEditor[] editors = APEnvironment.Engine.EditorManager.GetEditors(e2.ProjectHandle, e2.ParentObjectGuid);

			if (editors.Length != 0)
			{
				managerConnectorPage = EditorsHelper.GetDeviceManagerConnectorEditorPage(editors[0]);
			}

			// An open connector editor page takes priority over the system bus wrapper for the
			// paste.
			if (managerConnectorPage != null)
			{
				managerConnectorPage.PasteSystemBusModule(setupEntry, pasteBeforeDeviceName);

				return;
			}

			DeviceManagerWebView2Wrapper managerWrapper = APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid);
			managerWrapper.PasteSystemBusModule(setupEntry, pasteBeforeDeviceName, newObjects);
		}

		/// <summary>
		/// Handles removing of an IO-Link port module.
		/// </summary>
		/// <param name="systemBusDevice">The system bus device object.</param>
		/// <param name="subBusSubDevice">The sub bus sub device object.</param>
		private static void HandleIoLinkPortDeviceRemoving(IDeviceObject systemBusDevice, IDeviceObject subBusSubDevice)
		{
			IDeviceManagerEditorPage managerConnectorPage = null;
			IEditor[] editors = APEnvironment.Engine.EditorManager.GetEditors(subBusSubDevice.MetaObject.ProjectHandle, subBusSubDevice.MetaObject.ParentObjectGuid);

			if (editors.Length != 0)
			{
				managerConnectorPage = EditorsHelper.GetDeviceManagerConnectorEditorPage(editors[0]);
			}

			// The removal goes to the open connector page of the port's parent when there is one,
			// and otherwise to the system bus view.
			if (managerConnectorPage != null)
			{
				managerConnectorPage.RemoveSystemBusModule(subBusSubDevice);
			}
			else
			{
				APEnvironment.DevicesChangeHandler.GetWebView2(systemBusDevice.MetaObject.ProjectHandle, systemBusDevice.MetaObject.ObjectGuid).RemoveSystemBusModule(subBusSubDevice);
			}
		}

		#endregion IoLink Methods
	}
}
