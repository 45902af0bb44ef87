/*
 * Replaces the IDE's scan-device command, named by OriginalCommandGuid, and leaves all other
 * behaviour to AbstractCustomizedDeviceCommand, since it overrides nothing else.
 */
namespace Galvitec.DeviceManager
{
	using _3S.CoDeSys.Core;
	using _3S.CoDeSys.Core.Commands;
	using _3S.CoDeSys.Core.Components;
	using _3S.CoDeSys.Core.Objects;
	using _3S.CoDeSys.DeviceObject;
	using System;

	[TypeGuid("{1CFE7652-FF02-4C30-8BE6-B3D74E1CB9DF}")]
	public class CustomizedScanDeviceCommand : AbstractCustomizedDeviceCommand
	{
		public override Guid OriginalCommandGuid
		{
			get
			{
				return Constants.GUID_SCANDEVICECOMMAND;
			}
		}
	}
}
