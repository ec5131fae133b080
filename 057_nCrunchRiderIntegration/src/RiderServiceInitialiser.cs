using JalsaLix.Model.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.GridManagement;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Threading;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.ProcessManagement.Rider;
using nCrunch.Core.Threading;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.RiderIntegration.CornerPopupWindow;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.CornerPopupWindow;

namespace nCrunch.RiderIntegration
{
	/// <summary>
	/// Registers the services of the engine host process, which is both the IDE side of the plug-in
	/// (its windows, the licence check, the engine's host) and the engine. Rider's own part is in
	/// another process and reaches these only through events.
	/// </summary>
	public static class RiderServiceInitialiser
	{
		/// <summary>
		/// Outside the runtime environment only the timer factory and the UI components are
		/// registered.
		/// </summary>
		public static void InitialiseServiceLocatorForIDE(bool isRuntimeEnvironment)
		{
			ServiceLocator.Instance.AddType<ITimerFactory, TimerFactory>(ServiceLocator.LifeStyleType.Singleton);

			// Before the UI components: it initialises the Logger and registers the dispatchers
			// they use.
			if (isRuntimeEnvironment)
				initialiseServiceLocatorForRuntimeEnvironment();

			initialiseServiceLocatorForUIComponents();

			if (isRuntimeEnvironment)
			{
				EngineServiceInitialiser.InitialiseSettingsEngine(ClientSettingsMode.VisualStudioExtension, IDEVersion.RIDER);
				ServiceLocator.Instance.AddInstance(new LogSystemShutOffValve());
				// The windows' colours follow Rider's theme (VsColorSchemeChangedEvent).
				ServiceLocator.Instance.AddInstance(new ColorCoordinator(IDEVersion.RIDER));
			}

			Logger.LogLine(LogVerbosity.Debug, "NCrunch Services Initialised");
		}

		/// <summary>
		/// The engine runs in this process beside the windows (RiderHostedEngine does no set-up of
		/// its own); it is enabled once the solution has opened and the licence check has passed.
		/// </summary>
		public static void InitialiseServiceLocatorForEngine(FilePath solutionFilePath, ISupplementaryEngineInitialiser initialiser)
		{
			EngineServiceInitialiser.InitialiseServiceLocator(ServiceLocator.Get<IPackageServiceProvider>().IdeDescriptor, solutionFilePath, false, false,
				ServiceLocator.Get<EngineHost>().UIStateMonitor.GetUIState(), initialiser, new FilePath[0]);
		}

		private static void initialiseServiceLocatorForUIComponents()
		{
			ServiceLocator.Instance.AddType<GlobalErrorManager, GlobalErrorManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
			ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ClientSideProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IExternalProcessManager, RiderExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IGac, Gac>();
			ServiceLocator.Instance.AddType<IErrorHandler, BugReportingErrorHandler>(ServiceLocator.LifeStyleType.Singleton);

			ServiceLocator.Instance.AddType<IUserManager, UserManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IFileExistenceChecker, FileExistenceChecker>();

			ServiceLocator.Instance.AddType<IHostedEngineFactory, RiderHostedEngineFactory>();
			ServiceLocator.Instance.AddType<IWorkingDirectory, WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IVsInstallationFinder, VsInstallationFinder>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IWorkspaceAllocator, ClientWorkspaceAllocator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ISystemInfo, SystemInfo>(ServiceLocator.LifeStyleType.Singleton);

			ServiceLocator.Instance.AddInstance<IAssemblyResolver>(new AssemblyResolver());
			// Both handlers once: the engine's (Client and add-in code) and nCrunch.Common's (the licence client's).
			ServiceLocator.Instance.AddInstance(new nCrunch.Core.Threading.QueuedActionHandler());
			ServiceLocator.Instance.AddInstance(new nCrunch.Common.QueuedActionHandler());
			ServiceLocator.Instance.AddInstance(new EngineActionRequester());

			UserManagerAdapterHelper.InitialiseServiceLocator();

			ServiceLocator.Instance.AddInstance(new LicenseRevocationHandler());
			ServiceLocator.Instance.AddInstance<ISolution>(new Solution());
			ServiceLocator.Instance.AddInstance(new EngineHost());
			ServiceLocator.Instance.AddInstance<IEngineResetCoordinator>(new EngineResetCoordinator());
			ServiceLocator.Instance.AddInstance(new OfflineGridManagementSynchroniser(null));
			ServiceLocator.Instance.AddInstance<IContextualCommandController>(new ContextualCommandController());
			ServiceLocator.Instance.AddInstance(new BugReportLogCollector());
			ServiceLocator.Instance.AddInstance(new BugReportDataCollector("UI"));
			ServiceLocator.Instance.AddInstance(new RiderBugReportDataProvider());
		}

		private static void initialiseServiceLocatorForRuntimeEnvironment()
		{
			// The UI message dispatcher is the engine host's own (Program hooks it to the message loop).
			ServiceLocator.Instance.AddType<IConfigIOManager, ConfigIOManager>();
			ServiceLocator.Instance.AddType<IProcessTracker, ProcessTracker>();
			ServiceLocator.Instance.AddInstance<IPackageServiceProvider>(new RiderPackageServiceProvider());
			ServiceLocator.Instance.AddType<CpuCoreAllocator, CpuCoreAllocator>(ServiceLocator.LifeStyleType.Singleton);
			// The whole process is NCrunch's: Rider runs in another one.
			ServiceLocator.Instance.AddInstance<ICpuCoreAffinitiser>(new ClientCpuCoreAffinitiser(CpuAffinityAssignmentMode.NCrunchOnly));

			var sharedMemoryLogBuffer = new SharedMemoryLogBuffer();
			ServiceLocator.Instance.AddInstance(sharedMemoryLogBuffer);
			Logger.Initialise(sharedMemoryLogBuffer);

			ServiceLocator.Instance.AddType<IThreadFactory, ThreadFactory>();
			ServiceLocator.Instance.AddInstance<SystemEnabler>(new RiderSystemEnabler());
			ServiceLocator.Instance.AddInstance(new CornerPopupWorkflow(new RiderPopupWindowCache()));
			ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
			ServiceLocator.Instance.AddInstance<IExpressMessageDispatcher>(new ExpressMessageDispatcher());
		}
	}
}
