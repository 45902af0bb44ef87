/*
 * Channel directions, including a read-only output, each serialized under its lowercase EnumMember
 * value.
 */
using System.Runtime.Serialization;

namespace Galvitec.DeviceManager
{
	public enum DeviceManagerChannelType
	{
		[EnumMember(Value = "none")]
		None,
		[EnumMember(Value = "input")]
		Input,
		[EnumMember(Value = "output")]
		Output,
		[EnumMember(Value = "outputreadonly")]
		OutputReadOnly
	}
}
