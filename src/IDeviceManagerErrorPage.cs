/*
 * Error page that shows an error label or removes it.
 */
namespace Galvitec.DeviceManager
{
	public interface IDeviceManagerErrorPage
	{
		void AddErrorLabel(string error);

		void RemoveErrorLabel();
	}
}
