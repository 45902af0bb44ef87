/*
 * Declares a command category with fixed display text and description. It also exposes the GUID
 * from its own TypeGuid attribute, so other code can refer to the category by that id.
 */
using _3S.CoDeSys.Core;
using _3S.CoDeSys.Core.Commands;
using _3S.CoDeSys.Core.Components;
using _3S.CoDeSys.DeviceEditor;

using Newtonsoft.Json;

namespace Galvitec.DeviceManager
{
    [TypeGuid("{9F2DC66C-BB14-47D4-BED4-801ECF45F59E}")]
    public class DeviceManagerTestCommandCategory : ICommandCategory
    {
        public static System.Guid TypeGuid
        {
            get
            {
                // The attribute is read by reflection on every access, and the first match is
                // taken.
                return ((TypeGuidAttribute)typeof(DeviceManagerTestCommandCategory).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0]).Guid;
            }
        }

        public string Text
        {
            get { return "Galvitec Device Manager Test Commands"; }
        }

        public string Description
        {
            get { return "Galvitec Device Manager Test Commands"; }
        }
    }
}
