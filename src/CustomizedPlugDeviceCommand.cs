/*
 * Applies the base class's suppression unchanged to the plug-device command, supplying only
 * OriginalCommandGuid.
 */
using System;

using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.Core.Objects;
using _3S.CoDeSys.DeviceObject;

namespace Galvitec.DeviceManager
{
    [TypeGuid("{DB09EB8D-8E97-461D-8893-4A9403E89C25}")]
    public class CustomizedPlugDeviceCommand : AbstractCustomizedDeviceCommand
    {
        #region ICustomizedStandardCommand Members

        /// <summary>
        /// Selects the plug-device command from Constants as the one to wrap.
        /// </summary>
        public override Guid OriginalCommandGuid
        {
            get
            {
                return Constants.GUID_PLUGDEVICECOMMAND;
            }
        }

        #endregion
    }
}
