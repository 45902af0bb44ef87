/*
 * Gives the rest of the add-in static access to platform services and to the two change handlers.
 * Every property reads through one lazily built DependencyBag, so dependency injection runs on the
 * first access and all later calls reuse the same bag and its providers.
 */
namespace Galvitec.DeviceManager
{
	using _3S.CoDeSys.Core;
	using _3S.CoDeSys.Core.ComponentModel;
	using _3S.CoDeSys.Core.LanguageModel;
	using _3S.CoDeSys.Core.Messages;
	using _3S.CoDeSys.Core.Messages.Implementation;
	using _3S.CoDeSys.Core.Objects;
	using _3S.CoDeSys.Core.Online;
	using _3S.CoDeSys.Core.Views;
	using _3S.CoDeSys.DeviceObject;
	using _3S.CoDeSys.OnlineUI;
	using System;

	internal static class APEnvironment
	{
		/// <summary>
		/// Lazy&lt;T&gt; built from a delegate uses its thread-safe default mode, so concurrent
		/// first accesses still construct and inject only one bag.
		/// </summary>
		private static readonly Lazy<DependencyBag> s_bag = new Lazy<DependencyBag>(delegate
		{
			return new DependencyBag();
		});

		public static DevicesChangeHandler DevicesChangeHandler => s_bag.Value.DevicesChangeHandlerProvider.Value;

		public static TaskConfigChangeHandler TaskConfigChangeHandler => s_bag.Value.TaskConfigChangeHandlerProvider.Value;

		public static IEngine11 Engine => s_bag.Value.EngineProvider.Value;

		public static IWinFormWrapper FrameForm => s_bag.Value.FrameFormProxy.FrameForm;

		public static IObjectManager10 ObjectMgr => s_bag.Value.ObjectMgrProvider.Value;

		public static IOnlineManager9 OnlineMgr => s_bag.Value.OnlineMgrProvider.Value;

		public static IOnlineUIServices5 OnlineUIServices => s_bag.Value.OnlineUIServicesProvider.Value;

		public static ILanguageModelManager16 LanguageModelMgr => s_bag.Value.LanguageModelMgrProvider.Value;

		public static IDeviceManager5 DeviceMgr => s_bag.Value.DeviceMgrProvider.Value;
		
		public static IDeviceRepository DeviceRepository => s_bag.Value.DeviceRepositoryProvider.Value;
		
		public static IMessageStorage MessageStorage => s_bag.Value.MessageStorageProvider.Value;

		public static ILoginOptionsAccessor LoginOptionsAccessor => s_bag.Value.LoginOptionsAccessorProvider.Value;

		/// <summary>
		/// Unlike the properties, which read Value from shared providers, this calls Create on the
		/// one non-shared provider each time it is called.
		/// </summary>
		public static IObjectFactory CreateDeviceObjectFactory() => s_bag.Value.DeviceObjectFactoryProvider.Create();
	}
}
