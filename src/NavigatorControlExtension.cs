/*
 * Adds a navigator extension that shows device-manager system bus devices with the picture from
 * their device description in the repository. It adds no filter, and its rendering callback
 * changes nothing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;
using _3S.CoDeSys.NavigatorControl;

namespace Galvitec.DeviceManager
{
    [TypeGuidAttribute("{A8A5225A-E284-4A17-A7BE-42DFB4745DF8}")]
    public class NavigatorControlExtension : INavigatorControlExtension2
    {
        public NavigatorControlFilterCallback GetAdditionalFilterCallback(INavigatorControl control)
        {
            // Returning null adds no extra filter to the navigator.
            return null;
        }

        public NavigatorIconCallback GetAdditionalIconCallback(INavigatorControl control)
        {
            return new NavigatorIconCallback(NavigatorIconCallback);
        }

        public NavigatorRenderingCallback GetAdditionalRenderingCallback(INavigatorControl control)
        {
            return new NavigatorRenderingCallback(NavigatorRenderingCallback);
        }

        [SuppressMessage("Major Code Smell", "S107:Methods should not have too many parameters",
            Justification = "derived from interface")]
        private void NavigatorRenderingCallback(INavigatorControl control, IMetaObjectStub metaObject, object data, ref string stText, ref Color foreColor,
            ref Color backColor, ref System.Drawing.FontStyle fontStyle, ref Icon[] decoratingIcons)
        {
        }

        /// <summary>
        /// For a device-manager system bus device, the description's Image is preferred and the
        /// Icon, converted to a bitmap, is the fallback. If neither exists or the lookup throws,
        /// the navigator keeps its own icon.
        /// </summary>
        private void NavigatorIconCallback(INavigatorControl control, IMetaObjectStub metaObject, object data, ref Image icon)
        {
            if (ObjectsHelper.IsDeviceManagerSystemBusDevice(metaObject, out IDeviceObject device))
            {
                try
                {
                    var description = APEnvironment.DeviceRepository.GetDevice(device.DeviceIdentification);
                    if (description.DeviceInfo.Image != null)
                    {
                        icon = description.DeviceInfo.Image;
                    }
                    else if (description.DeviceInfo.Icon != null)
                    {
                        icon = description.DeviceInfo.Icon.ToBitmap();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
