/*
 * Device Manager access rights, each serialized under the lowercase name in its EnumMember value.
 */
using System.Runtime.Serialization;

namespace Galvitec.DeviceManager
{
	public enum DeviceManagerAccessRight
	{
		[EnumMember(Value = "none")]
		None,
		[EnumMember(Value = "read")]
		Read,
		[EnumMember(Value = "write")]
		Write,
		[EnumMember(Value = "readwrite")]
		ReadWrite
	}
}
