/*
 * Task operation modes, serialized as freeRun or sync through EnumMember.
 */
using System.Runtime.Serialization;

namespace Galvitec.DeviceManager
{
	public enum DeviceManagerTaskManagementOperationMode
	{
		[EnumMember(Value = "freeRun")]
		FreeRun,
		[EnumMember(Value = "sync")]
		Sync
	}
}
