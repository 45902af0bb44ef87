using System;

using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.Utilities;

namespace Galvitec.DeviceManager
{
    public static partial class IoChannelsHelper
    {
        /// <summary>
        /// Replaces the IO channels of a port device. The device is changed through its open editor
        /// when there is one, otherwise through the object manager, which writes it back.
        /// </summary>
        public static void UpdateIoChannels(int projectHandle, Guid objectGuid, LList<CdsIoChannel> ioChannelsOld, LList<CdsIoChannel> ioChannelsNew)
        {
            // No channels from the device manager project: the device keeps those of its description.
            if (ioChannelsNew == null || ioChannelsNew.Count == 0)
            {
                return;
            }

            IEditor[] editors = APEnvironment.Engine.EditorManager.GetEditors(projectHandle, objectGuid);
            IMetaObject metaObject = null;
            try
            {
                metaObject = editors.Length > 0 ? editors[0].GetObjectToModify() : APEnvironment.ObjectMgr.GetObjectToModify(projectHandle, objectGuid);
                UpdateIoChannels((IDeviceObject)metaObject.Object, ioChannelsOld ?? new LList<CdsIoChannel>(), ioChannelsNew);
            }
            finally
            {
                if (editors.Length == 0 && metaObject != null)
                {
                    APEnvironment.ObjectMgr.SetObject(metaObject, true, null);
                }
            }

            if (editors.Length > 0)
            {
                UpdateEditorPages(editors[0]);
            }
        }
    }
}
