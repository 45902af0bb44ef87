/*
 * Asynchronous operations on the Device Manager editor page: passing project, controller and task
 * configuration data as strings, and pasting or removing system bus modules.
 */
using System;
using System.Threading.Tasks;
using _3S.CoDeSys.DeviceObject;

namespace Galvitec.DeviceManager
{
	public interface IDeviceManagerEditorPage
	{
		Task UpdateProject(string project, AbstractWebView2Wrapper webBrowser);

		Task SetProject(string project);

		Task SetController(string deviceId);

		Task SetTaskConfiguration(string taskConfig, Guid guidIoApp);

		Task PasteSystemBusModule(string setupEntry, string beforeDeviceName);

		Task RemoveSystemBusModule(IDeviceObject moduleDevice);
	}
}
