namespace Galvitec.DeviceManager
{
	using _3S.CoDeSys.Core.Messages;
	using System;

	/// <summary>
	/// Carries a message for the IDE message storage with text, severity and an optional project
	/// handle and object GUID, with fixed position values.
	/// </summary>
	public class DeviceManagerMessage : IMessage
	{
		public int ProjectHandle { get; private set; }
		public Guid ObjectGuid { get; private set; }
		public Int64 Position { get { return -1; } }
		public Int16 PositionOffset { get { return 0; } }
		public Int16 Length { get { return 0; } }
		public String Text { get; private set; }
		public Severity Severity { get; private set; }

		/// <summary>
		/// This constructor leaves ProjectHandle at 0 and ObjectGuid at Guid.Empty.
		/// </summary>
		public DeviceManagerMessage(
			String text,
			Severity severity)
		{
			Text = text;
			Severity = severity;
		}

		public DeviceManagerMessage(
			String text,
			Severity severity,
			Int32 projectHandle,
			Guid objectGuid)
		{
			Text = text;
			Severity = severity;
			ProjectHandle = projectHandle;
			ObjectGuid = objectGuid;
		}
	}
}
