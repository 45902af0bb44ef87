namespace Galvitec.DeviceManager
{
	/// <summary>
	/// Device types of the bus sub devices: module, sub bus module and port of a sub bus module.
	/// </summary>
	public enum LorriroDeviceObjectType
	{
		Io = 0xF002,
		IoLink = 0xF003,
		IoLinkInSubBusModule = 0xF004
	}
}
