namespace Galvitec.DeviceManager
{
	using _3S.CoDeSys.Core.Components;
	using _3S.CoDeSys.Core.Messages;

	/// <summary>
	/// The message view category under which the device manager reports its messages.
	/// </summary>
	[TypeGuid("{6D0B3C55-8F1A-4E2B-9C7D-2A4E5F6B7C81}")]
	public class DeviceManagerMessageCategory : IMessageCategory
	{
		private static DeviceManagerMessageCategory s_instance;

		public static DeviceManagerMessageCategory Instance => s_instance ?? (s_instance = new DeviceManagerMessageCategory());

		public string Text => Properties.Resources.DeviceManagerEditorFactoryName;
	}
}
