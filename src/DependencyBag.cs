/*
 * Collects the platform services the add-in uses into properties that the component model fills
 * in. The constructor asks ComponentModel.Singleton to inject into this instance, so a bag is
 * ready once construction returns; APEnvironment builds one lazily and reads every service through
 * it.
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

	internal class DependencyBag : IDependencyInjectable
	{
		/// <summary>
		/// Shared = true gives a shared provider whose Value APEnvironment reads;
		/// DeviceObjectFactoryProvider below is the one non-shared provider, read through Create.
		/// </summary>
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<DevicesChangeHandler> DevicesChangeHandlerProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<TaskConfigChangeHandler> TaskConfigChangeHandlerProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IEngine11> EngineProvider { get; private set; }

		/// <summary>
		/// The frame form comes through a proxy rather than a provider; APEnvironment reads its
		/// FrameForm property on every access.
		/// </summary>
		[InjectFrameForm]
		public IWinFormWrapperProxy FrameFormProxy { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IObjectManager10> ObjectMgrProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IOnlineManager9> OnlineMgrProvider { get; private set; }
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IOnlineUIServices5> OnlineUIServicesProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ILanguageModelManager16> LanguageModelMgrProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IDeviceManager5> DeviceMgrProvider { get; private set; }
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IDeviceRepository> DeviceRepositoryProvider { get; private set; }
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IMessageStorage> MessageStorageProvider { get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ILoginOptionsAccessor> LoginOptionsAccessorProvider { get; private set; }
		
		[InjectSingleInstance]
		public ISingleInstanceProvider<IObjectFactory> DeviceObjectFactoryProvider { get; private set; }

		public DependencyBag()
		{
			ComponentModel.Singleton.InjectDependencies(this, GetType());
		}

		/// <summary>
		/// Required by IDependencyInjectable; nothing needs doing after injection, since every
		/// dependency is read on demand.
		/// </summary>
		public void InjectionComplete()
		{
		}
	}
}
