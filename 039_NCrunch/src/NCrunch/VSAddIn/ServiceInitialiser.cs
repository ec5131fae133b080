/*
 * Fills the shared ServiceLocator with the program's services, either as types for the locator to
 * create or as objects built on the spot. InitialiseServiceLocator sets the order. Inside the
 * Visual Studio runtime, it first registers host services such as the logger, config, thread
 * affinitiser and thread factory. It then registers the services common to both modes, and finally
 * loads the global config, sets default engine modes and loads modules. Outside that runtime, only
 * the common services are registered.
 */
using System;
using nCrunch.Client;
using nCrunch.Client.ComponentLoader;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Grid;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Processing;
using nCrunch.Client.TestPipeline;
using nCrunch.Client.UserSettings;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.Hashing;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.TestManagement;
using nCrunch.Core.Threading;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.Reflection;
using nCrunch.TestExecution.Frameworks;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.ContextualCommands;
using nCrunch.VSAddIn.UI.ContextualCommands.Commands;
using nCrunch.VSAddIn.UI.CornerPopupWindow;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.StatusIndicator;
using nCrunch.VSAddIn.UI.TestTree;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse;
using JalsaLix.Model.Client;

namespace nCrunch.VSAddIn
{
	/// <summary>
	/// Holds no state of its own; every registration goes to ServiceLocator.Instance.
	/// </summary>
	public static class ServiceInitialiser
	{
		/// <summary>
		/// Runs in both modes. Registrations that pass LifeStyleType.Singleton ask the locator for
		/// one shared object, and the rest use the locator's default lifestyle.
		/// </summary>
		private static void CommonContractServices()
		{			
			ServiceLocator.Instance.AddType<IComponentMemberFileLoader, ComponentMemberFileLoader>(ServiceLocator.LifeStyleType.Singleton);

			ServiceLocator.Instance.AddType<IErrorHandler, BugReportingErrorHandler>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IProcessingQueue, ProcessingQueue>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ITextTrackingPointFactory, TextTrackingPointFactory>();
			ServiceLocator.Instance.AddType<IWorkspaceManager, WorkspaceManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IWorkspaceAllocator, ClientWorkspaceAllocator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IExternalProcessManager, ExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ITestFrameworkRegistry, TestFrameworkRegistry>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IIgnoredTestIdentifier, IgnoredTestIdentifier>();
			ServiceLocator.Instance.AddType<ITestListCoveragePopup, TestListCoveragePopup>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IExceptionCoveragePopup, ExceptionCoveragePopup>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IMainMenu, MainMenu>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ISnapshotComponentFactory, SnapshotComponentFactory>();
			ServiceLocator.Instance.AddType<ISnapshot, Snapshot>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ITimerFactory, TimerFactory>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IBuildProcessLauncher, BuildProcessLauncher>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IBuildEnvironment, BuildEnvironment>();
			ServiceLocator.Instance.AddType<ITestRunnerProcess, TestRunnerProcess>();
			ServiceLocator.Instance.AddType<IStatusIndicatorProjection, StatusIndicatorProjection>();
			ServiceLocator.Instance.AddType<IFileEncodingIdentifier, FileEncodingIdentifier>();
			ServiceLocator.Instance.AddType<IExplorerLauncher, ExplorerLauncher>();
			ServiceLocator.Instance.AddType<IAssemblyVersionReader, AssemblyVersionReader>();
			ServiceLocator.Instance.AddType<IProxyTestProcessLocator, ProxyTestProcessLocator>();
			ServiceLocator.Instance.AddType<IFileExistenceChecker, FileExistenceChecker>();
			ServiceLocator.Instance.AddType<IGac, Gac>();
			ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
			ServiceLocator.Instance.AddType<ITestFrameworkDescriptionManager, TestFrameworkDescriptionManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<DelayedSolutionConfigurator, DelayedSolutionConfigurator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IGlobalWarningManager, GlobalWarningManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IUserManager, UserManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<TaskCompletionHandler, TaskCompletionHandler>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<INetworkClient, NetworkClient>();
			ServiceLocator.Instance.AddType<ISolutionFile, SolutionFile>();
			ServiceLocator.Instance.AddType<IHashCacheIOManager, HashCacheIOManager>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IWorkingDirectory, WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ISystemInfo, SystemInfo>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IContextualCommandController, ContextualCommandController>(ServiceLocator.LifeStyleType.Singleton);

			// From here on, objects are constructed immediately, in the order listed. Any locator
			// lookups they make see only what has been registered so far.
			ServiceLocator.Instance.AddInstance(new QueuedActionHandler());
			ServiceLocator.Instance.AddInstance(new PersistentStateManager());
			ServiceLocator.Instance.AddInstance(new SnapshotFileCopyPolicy(false));
			// With an explicit type argument, the object is registered under that interface. Calls
			// without one infer the concrete class as the key instead.
			ServiceLocator.Instance.AddInstance<IUIDataStore>(new UIDataStore());
			ServiceLocator.Instance.AddInstance(new ClientModelSynchroniser());
			ServiceLocator.Instance.AddInstance<ICodeCoverageMerger>(new CodeCoverageMerger());
			ServiceLocator.Instance.AddInstance<IEngineWorkflow>(new EngineWorkflow());
			ServiceLocator.Instance.AddInstance(new CoverageWatcher());
			ServiceLocator.Instance.AddInstance<IAssemblyResolver>(new AssemblyResolver());
			ServiceLocator.Instance.AddInstance(new SnapshotSynchroniser());
			ServiceLocator.Instance.AddInstance(new LineMapDeallocator());
			ServiceLocator.Instance.AddInstance(new RouterBugReportDataProvider());
			ServiceLocator.Instance.AddInstance<ISolution>(new Solution());
			ServiceLocator.Instance.AddInstance<IEngineModeController>(new EngineModeController());
			ServiceLocator.Instance.AddInstance(new TestTaskRunnerTerminator());
			ServiceLocator.Instance.AddInstance(new TestFilterChecker());
			ServiceLocator.Instance.AddInstance<IGridClient>(new GridClient());
			ServiceLocator.Instance.AddInstance(new EngineStateNotifier());
			ServiceLocator.Instance.AddInstance<ITestPipelineBuilder>(new TestPipelineBuilder());
			ServiceLocator.Instance.AddInstance(new GridContractMessageBugReportDataProvider());


			// Runs after every common registration above, so it follows all of them.
			DotNET451AssemblyLoader.Register451Services();
		}

		/// <summary>
		/// Combines the per-user ApplicationData folder (not CommonApplicationData, despite the
		/// variable name), a fixed subfolder and nCrunch.Config. If ApplicationData is C:\Data, the
		/// result is C:\Data\&lt;subfolder&gt;\nCrunch.Config.
		/// </summary>
		public static FilePath GetNCrunchGlobalConfigFile()
		{
			const String ConfigFile = "nCrunch.Config";

			var dataPath = DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.ApplicationData);
			var commonAppDataPath = dataPath.GetDirectory("Sollavia Jalmeto");
			var globalConfigPath = commonAppDataPath.GetFile(ConfigFile);
			return globalConfigPath;
		}

		/// <summary>
		/// Needs IClientConfig, which only VisualStudioServices registers, so it must run after
		/// that method.
		/// </summary>
		private static void VisualStudioAddinServices()
		{
			var config = ServiceLocator.Get<IClientConfig>();
			config.SetConfigFilePath(GetNCrunchGlobalConfigFile());
			// Any exception from loading is swallowed, so a missing or unreadable file does not
			// stop startup.
			try
			{
				config.LoadFromFile();
			}
			catch
			{
			}

			// These assignments come after the load, so they override whatever the file set for
			// verbosity and output-window logging.
			config.LogVerbosity = LogVerbosity.CriticalDebug; 
			config.LogToOutputWindow = false;
		}

		/// <summary>
		/// With isVSRuntimeEnvironment false, only the common services are registered, and
		/// trackThreads and overrideEnabler have no effect. With it true, the host services go in
		/// first, so they are already in the locator when CommonContractServices constructs its
		/// instances.
		/// </summary>
		public static void InitialiseServiceLocator(Boolean isVSRuntimeEnvironment, Boolean trackThreads = false, Boolean overrideEnabler = false)
		{
			if (isVSRuntimeEnvironment)
			{
				VisualStudioServices(trackThreads, overrideEnabler);
			}

			CommonContractServices();

			if (isVSRuntimeEnvironment)
			{
				VisualStudioAddinServices();
				// The engine mode controller is registered as an instance in
				// CommonContractServices, so this lookup must come after that call.
				var modeController = ServiceLocator.Get<IEngineModeController>();
				modeController.SetDefaultEngineModes();
				// The ModuleLoader is built with the Visual Studio version reported by the package
				// service provider.
				var moduleLoader = new ModuleLoader(ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersion);
				moduleLoader.LoadModules(null);
			}
		}

		/// <summary>
		/// Registers services tied to the Visual Studio host. It is called only when
		/// isVSRuntimeEnvironment is true.
		/// </summary>
		private static void VisualStudioServices(Boolean trackThreads, Boolean overrideEnabler)
		{
			ServiceLocator.Instance.AddType<IConfigIOManager, ConfigIOManager>();
			ServiceLocator.Instance.AddType<IUIMessageDispatcher, UIMessageDispatcher>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IProcessFactory, ProcessFactory>();
			ServiceLocator.Instance.AddType<IAutomationIntegrator, AutomationIntegrator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IPackageIntegrator, PackageIntegrator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IDebugger, Debugger>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<ILogger, CoreLogger>(ServiceLocator.LifeStyleType.Singleton);			
			ServiceLocator.Instance.AddType<IThreadAffinitiser, ClientThreadAffinitiser>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IDirectoryWatcher, DirectoryWatcher>();
			ServiceLocator.Instance.AddType<IHashCache, HashCache>(ServiceLocator.LifeStyleType.Singleton);

			// One ClientConfig object is registered under both IClientConfig and IGlobalConfig.
			// Settings loaded later through IClientConfig are therefore visible through
			// IGlobalConfig.
			var config = new ClientConfig(); 
			ServiceLocator.Instance.AddInstance<IClientConfig>(config);
			ServiceLocator.Instance.AddInstance<IGlobalConfig>(config);
			// The same writer is registered under ILogWriter and, through type inference, under
			// OutputWindowLogWriter, so both lookups return this one object.
			var outputWindowLogWriter = new OutputWindowLogWriter(); 
			ServiceLocator.Instance.AddInstance<ILogWriter>(outputWindowLogWriter);
			ServiceLocator.Instance.AddInstance(outputWindowLogWriter);
			// Resolving here uses the singleton registration made above. MarkUIThread runs on the
			// thread that called InitialiseServiceLocator.
			var threadAffinitiser = ServiceLocator.Get<IThreadAffinitiser>();
			threadAffinitiser.MarkUIThread();
			threadAffinitiser.ApplyProcessorAffinityToAllThreads();

			// Tracking is switched on before the factory is registered, so it is already active
			// when anything obtains the factory from the locator.
			var threadFactory = new ThreadFactory();
			if (trackThreads)
			{
				threadFactory.BeginTrackingThreads();
			}
			ServiceLocator.Instance.AddInstance<IThreadFactory>(threadFactory);

			// When overrideEnabler is true, no LicenseHolder is added to the locator at all.
			if (!overrideEnabler)
			{
				ServiceLocator.Instance.AddInstance(new LicenseHolder());
			}
		
			// These last registrations exist only in the Visual Studio runtime. They include the
			// window retained states, the corner popup, the core message dispatcher and the
			// coverage filter watcher.
			ServiceLocator.Instance.AddType<IAnalysisBuildTraceOutputContainer, AnalysisBuildTraceOutputContainer>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddInstance(new UserSettingsManager());
			ServiceLocator.Instance.AddInstance(new TestsWindowRetainedState());
			ServiceLocator.Instance.AddInstance(new ProcessingQueueWindowRetainedState());
			ServiceLocator.Instance.AddInstance(new MetricsTreeWindowRetainedState());
			ServiceLocator.Instance.AddInstance(new CornerPopupWindow());
			ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
            ServiceLocator.Instance.AddInstance(new MetricsTreeCoverageFilterWatcher());
		}
	}
}
