/*
 * Holds the identifiers the add-in shares across its code: device type numbers, interface names,
 * parameter ids paired with parameter names, version strings, a file name, a program name and the
 * GUIDs of IDE commands it replaces.
 */
namespace Galvitec.DeviceManager
{
	using System;

	public static class Constants
	{
		/// <summary>
		/// Kept as four hex characters of text; SYSTEMBUS_ID begins with the same four characters.
		/// </summary>
		public const string VENDORID_TELSAREL = "16C1";

		/// <summary>
		/// The four device type numbers are consecutive, one each for the system bus, the module,
		/// the sub-bus and the sub-bus port.
		/// </summary>
		public const int SYSTEMBUS_TYPE = 61441;
		public const string SYSTEMBUS_INTERFACE = "SystemBusInterface";
		public const string SYSTEMBUS_ID = "16C1 0100";
		/// <summary>
		/// 0x80000000 is a uint literal, so widening it to long keeps it positive rather than
		/// sign-extending it.
		/// </summary>
		public const long SYSTEMBUS_PARAMID_PROJECTSIZE = unchecked(0x80000000);
		public const string SYSTEMBUS_VERSION_SUPPORTSTASKSYNC = "1.0.2.0";
		public const string SYSTEMBUS_VERSION_NEWDEPLOYDATA = "2.0.0.0";
		public const string SYSTEMBUS_PARAMNAME_PROJECTSIZE = "DeviceManagerProjectSize";
		public const long SYSTEMBUS_PARAMID_RPROJECTCRC = unchecked(0x80000001);
		public const string SYSTEMBUS_PARAMNAME_RPROJECTCRC = "DeviceManagerProjectCrc";

		public const int MODULE_TYPE = 61442;
		public const string MODULE_INTERFACE = "IoModuleInterface";
		/// <summary>
		/// Module parameter ids repeat the system bus ids numerically, so an id alone does not tell
		/// a module parameter from a system bus parameter.
		/// </summary>
		public const long MODULE_PARAMID_MODULENAME = unchecked(0x80000000);
		public const string MODULE_PARAMNAME_MODULENAME = "DeviceManagerModuleName";
		public const long MODULE_PARAMID_MODULEID = unchecked(0x80000001);
		public const string MODULE_PARAMNAME_MODULEID = "DeviceManagerModuleId";
		public const long MODULE_PARAMID_MODULEVERSION = unchecked(0x80000002);
		public const string MODULE_PARAMNAME_MODULEVERSION = "DeviceManagerModuleVersion";

		public const int IOSUBBUS_TYPE = 61443;
		public const string IOSUBBUS_INTERFACE = "SlioSubBusInterface";

		public const int IOSUBBUSPORT_TYPE = 61444;
		public const string IOSUBBUSPORT_INTERFACE = "IoLinkPortInterface";
		public const long IOSUBBUSPORT_PARAMID_IOSTART = 0x01000001;
		public const long IOSUBBUSPORT_PARAMID_IOEND = 0x01001000;

		public const string DEVICEMANAGERPROJECT_FILENAME = "wmdevicemanager.prj";

		public const string TASKSYNCPRG_NAME = "IoDrvUR20Control.SYNC_PRG";

		#region Guid Submitter
		/// <summary>
		/// GUID_DISABLEDEVICECOMMAND and GUID_SCANDEVICECOMMAND serve as OriginalCommandGuid of the
		/// customized disable and scan commands, which is how each replacement names the IDE
		/// command it wraps.
		/// </summary>
		public static readonly Guid GUID_STRUCTUREDVIEWDEVICES = new Guid("{D9B2B2CC-EA99-4c3b-AA42-1E5C49E65B84}");
		public static readonly Guid GUID_DEVICEEDITORFACTORY = new Guid("{02867743-ec58-47a2-ae84-4eeaa6617bb0}");
		public static readonly Guid GUID_ADDFOLDERCOMMAND = new Guid("{10DE7ED7-34FE-4ac3-97D1-97ED66E7874E}");
		public static readonly Guid GUID_ADDDEVICECOMMAND = new Guid("{B3FFC7BE-394A-4e9c-8E85-2FE445849EF6}");
		public static readonly Guid GUID_INSERTDEVICECOMMAND = new Guid("{99c26731-71f6-42cd-8184-434991a5bbc2}");
		public static readonly Guid GUID_PLUGDEVICECOMMAND = new Guid("{3c9bacd6-cc7d-4ae7-90a6-d35fe7685028}");
		public static readonly Guid GUID_REPLACEDEVICECOMMAND = new Guid("{361c88a2-559e-4893-9fc5-c2fc635dcbc4}");
		public static readonly Guid GUID_DISABLEDEVICECOMMAND = new Guid("{53bb412d-8007-4439-9af9-5708da68aa48}");
		public static readonly Guid GUID_SCANDEVICECOMMAND = new Guid("{73B2CA6F-8B4E-45cb-9533-EAA108AAF7F7}");
		public static readonly Guid GUID_BUILDACTIVEAPPCOMMAND = new Guid("{A0DA4287-64ED-459e-81F0-98AB3667A58F}");
		public static readonly Guid GUID_REBUILDACTIVEAPPCOMMAND = new Guid("{50dc8f97-9e21-4b15-a504-ea2549ab61e0}");
		public static readonly Guid GUID_GENERATECODEACTIVEAPPCOMMAND = new Guid("{095EB048-7E69-4a49-8C7C-3B3EFB494BC5}");
		#endregion
	}
}
