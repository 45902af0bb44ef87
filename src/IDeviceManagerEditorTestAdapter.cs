/*
 * Dump operations called by the test commands, each writing one part of the Device Manager state
 * to the given file path.
 */
namespace Galvitec.DeviceManager
{
	public interface IDeviceManagerEditorTestAdapter
	{
		void DumpDeviceManagerProject(string filePath);

		void DumpDeviceManagerConfiguration(string filePath);

		void DumpDeviceManagerDeviceSetup(string filePath);

		void DumpDeviceManagerDevice(string filePath);

		void DumpDeviceManagerCustomItem(string filePath);
	}
}
