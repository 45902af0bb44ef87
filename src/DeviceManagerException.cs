namespace Galvitec.DeviceManager
{
	using System;

	/// <summary>
	/// The reason given when the device manager cancels an operation on the device tree.
	/// </summary>
	public class DeviceManagerException : Exception
	{
		public DeviceManagerException(string message) : base(message)
		{
		}
	}
}
