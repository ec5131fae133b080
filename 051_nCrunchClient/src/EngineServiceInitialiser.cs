/*
 * Fills the global service locator with the engine's services, so that later code can resolve any
 * of them through it. InitialiseServiceLocator registers services in a set order. Some are
 * singleton types, some use the locator's default lifestyle, and some are pre-built instances.
 * Some registrations are skipped when a service is already present. When the engine runs in a
 * satellite process, it also sets up logging, configuration I/O, dispatchers and the settings
 * engine before opening the solution. InitialiseSettingsEngine calls loadModules, which resolves
 * IWorkingDirectory, so that service must be registered before the settings engine is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.ComponentLoader;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Grid;
using nCrunch.Client.Initialisation;
using nCrunch.Client.MCP;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ImpactDetection;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Model.PerformanceTracking;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Navigation;
using nCrunch.Client.Processing;
using nCrunch.Client.Reports;
using nCrunch.Client.Reports.HtmlReport.DataCollector;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.TestHarness;
using nCrunch.Client.TestPipeline;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.EngineState;
using nCrunch.Client.UI.GridManagement;
using nCrunch.Client.UI.HotSpots;
using nCrunch.Client.UI.MetricsTree;
using nCrunch.Client.UI.ProcessingQueue;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.RuntimeDataInspection.LogSummary;
using nCrunch.Client.UI.StatusIndicator;
using nCrunch.Client.UI.StopButton;
using nCrunch.Client.UI.TestTree;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Core;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Hashing;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.PlatformTypes.DotNetCore;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;
using nCrunch.Core.Threading;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.Compiler;

namespace nCrunch.Client
{
    /// <summary>
    /// Holds only static members and no state of its own. All the results it produces live in
    /// ServiceLocator.Instance.
    /// </summary>
    public class EngineServiceInitialiser
    {
        /// <summary>
        /// The IDE version, the satellite and read-only flags, the UI state, the solution path and
        /// the resident assemblies each decide which services are registered or how they are built.
        /// The supplementary initialiser is called back at two points: once within the satellite
        /// branch and once at the very end.
        /// </summary>
        public static void InitialiseServiceLocator(IDEDescriptor? ideDescriptor, FilePath solutionFilePath, bool isHostedInSatelliteProcess, bool readOnlyConfig, UIState uiState, ISupplementaryEngineInitialiser initialiser, FilePath[] assembliesResidentInIDE)
        {
            // This is null when no descriptor is given or when the descriptor carries no version.
            // Both of the version checks below then fail, because a lifted comparison with null
            // yields false.
            var ideVersion = ideDescriptor?.IdeVersion;

            // Decides at the end of the method whether the rolling data collector or the plain one
            // is registered.
            var isLegacyEngineInputPathSupported = ideVersion != null;

            // The variable name is built from the first segment of this class's namespace. For
            // "nCrunch.Client" the name is "nCrunch.TestRuntime.ExecutionMapSpecifications".
            Environment.SetEnvironmentVariable($"{typeof(EngineServiceInitialiser).Namespace.Split('.')[0]}.TestRuntime.ExecutionMapSpecifications", "");

            InstallPathHelper.SetNCrunchInstallPath();

            ServiceLocator.Instance.AddType<IComponentMemberFileLoader, ComponentMemberFileLoader>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessingQueue, ProcessingQueue>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IWorkspaceManager, WorkspaceManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ITestFrameworkRegistry, TestFrameworkRegistry>(ServiceLocator.LifeStyleType.Singleton);

            // Calls with no lifestyle argument use the locator's default lifestyle rather than
            // singleton.
            ServiceLocator.Instance.AddType<IIgnoredTestIdentifier, IgnoredTestIdentifier>();

            ServiceLocator.Instance.AddType<ISnapshotComponentFactory, SnapshotComponentFactory>();
            ServiceLocator.Instance.AddType<ISnapshot, Snapshot>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IBuildEnvironment, BuildEnvironment>();
            ServiceLocator.Instance.AddType<ITestRunnerProcess, TestRunnerProcess>();

            ServiceLocator.Instance.AddType<IStatusIndicatorProjection, StatusIndicatorProjection>();
            ServiceLocator.Instance.AddType<IExplorerLauncher, ExplorerLauncher>();

            ServiceLocator.Instance.AddType<IAssemblyVersionReader, AssemblyVersionReader>();
            ServiceLocator.Instance.AddType<IProxyTestProcessLocator, ProxyTestProcessLocator>();
            ServiceLocator.Instance.AddType<ITestFrameworkDescriptionManager, TestFrameworkDescriptionManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IBuildProcessLauncher, BuildProcessLauncher>(ServiceLocator.LifeStyleType.Singleton);

            ServiceLocator.Instance.AddType<TaskCompletionHandler, TaskCompletionHandler>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ICrunchAssemblyDepsCache, CrunchAssemblyDepsCache>(ServiceLocator.LifeStyleType.Singleton);

            ServiceLocator.Instance.AddType<IMSBuildCommandTool, MSBuildCommandTool>();

            ServiceLocator.Instance.AddType<INetworkClient, NetworkClient>();
            ServiceLocator.Instance.AddType<ISolutionFile, SolutionFile>();
            ServiceLocator.Instance.AddType<IDotNetCoreSdkVersionSelector, ClientDotNetCoreSdkVersionSelector>();

            ServiceLocator.Instance.AddType<IRdiLogFileReader, RdiLogFileReader>();
            ServiceLocator.Instance.AddType<IRdiRemoteDataResolver, RdiRemoteDataResolver>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<RdiQueryDispatcher, RdiQueryDispatcher>(ServiceLocator.LifeStyleType.Singleton);

            ServiceLocator.Instance.AddType<IFreeDiskSpaceProvider, FreeDiskSpaceProvider>();

            ServiceLocator.Instance.AddType<McpSessionManager, McpSessionManager>(ServiceLocator.LifeStyleType.Singleton);


            // Keeps any IDotNetCoreSdk that a caller registered earlier, and only falls back to
            // DotNetCoreSdk when none is present.
            if (!ServiceLocator.Instance.Contains<IDotNetCoreSdk>())
            {
                ServiceLocator.Instance.AddType<IDotNetCoreSdk, DotNetCoreSdk>(ServiceLocator.LifeStyleType.Singleton);
            }

            // The IO manager is handed over as a ready-made instance. The hash cache itself is
            // registered as a singleton type.
            ServiceLocator.Instance.AddInstance<IHashCacheIOManager>(new HashCacheIOManager());
            ServiceLocator.Instance.AddType<IHashCache, HashCache>(ServiceLocator.LifeStyleType.Singleton);


            CpuAffinityController.SetCpuCountEnvironmentVariable();
            
            // Only the satellite host builds its own logging, process management, configuration
            // I/O and settings here.
            if (isHostedInSatelliteProcess)
            {
                // The buffer is registered and given to the Logger before the other services are
                // added, so messages logged during the rest of initialisation go into it.
                var memoryLogBuffer = new SharedMemoryLogBuffer();
                
                ServiceLocator.Instance.AddInstance(memoryLogBuffer);
                Logger.Initialise(memoryLogBuffer);

                ServiceLocator.Instance.AddType<IVsInstallationFinder, VsInstallationFinder>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<GlobalErrorManager, GlobalErrorManager>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IExternalProcessManager, ExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ClientSideProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
                ServiceLocator.Instance.AddType<IGac, Gac>();
                ServiceLocator.Instance.AddType<ITimerFactory, TimerFactory>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<IWorkingDirectory, WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
                
                // A read-only configuration pairs with the ExecutionHostNoConfigSave settings mode
                // chosen below, so neither layer writes configuration back.
                if (readOnlyConfig)
                {
                    ServiceLocator.Instance.AddType<IConfigIOManager, ReadOnlyConfigIOManager>(ServiceLocator.LifeStyleType.Singleton);
                }
                else
                {
                    ServiceLocator.Instance.AddType<IConfigIOManager, ConfigIOManager>(ServiceLocator.LifeStyleType.Singleton);
                }

                ServiceLocator.Instance.AddType<IProcessTracker, ProcessTracker>();
                ServiceLocator.Instance.AddType<IWorkspaceAllocator, ClientWorkspaceAllocator>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<ISystemInfo, SystemInfo>(ServiceLocator.LifeStyleType.Singleton);
                ServiceLocator.Instance.AddType<CpuCoreAllocator, CpuCoreAllocator>(ServiceLocator.LifeStyleType.Singleton);

                ServiceLocator.Instance.AddInstance<IAssemblyResolver>(new AssemblyResolver());

                ServiceLocator.Instance.AddInstance<IErrorHandler>(new BugReportingErrorHandler(){RouteErrors = true});

                // As with the SDK above, a dispatcher registered beforehand is kept. Only when
                // none is present is a synchronous dispatcher installed.
                if (!ServiceLocator.Instance.Contains<IUIMessageDispatcher>())
                {
                    ServiceLocator.Instance.AddInstance<IUIMessageDispatcher>(new SynchronousMessageDispatcher());
                }

                ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
                ServiceLocator.Instance.AddInstance<IExpressMessageDispatcher>(new ExpressMessageDispatcher());
                ServiceLocator.Instance.AddInstance(new QueuedActionHandler());

                ServiceLocator.Instance.AddInstance(new BugReportDataCollector("Engine"));

                // This must follow the IWorkingDirectory registration above, because module
                // loading inside the settings engine resolves that service.
                InitialiseSettingsEngine(readOnlyConfig ? ClientSettingsMode.ExecutionHostNoConfigSave : ClientSettingsMode.ExecutionHost, ideVersion);
                // Runs once the settings engine and its modules are in place, and before the
                // solution is opened.
                initialiser.PerformSatelliteProcessConfigurationInitialisation();

                ServiceLocator.Instance.AddInstance(new LogSystemShutOffValve());

                var cpuAffinityAssignmentMode = CpuAffinityAssignmentMode.NCrunchOnly;
                ServiceLocator.Instance.AddInstance<ICpuCoreAffinitiser>(new ClientCpuCoreAffinitiser(cpuAffinityAssignmentMode));

                // IClientSettingsBlock has only just been registered, by InitialiseSettingsEngine,
                // so this call cannot move above it.
                ServiceLocator.Get<IClientSettingsBlock>().OpenSolution(solutionFilePath);
            }
            else
            {
                // Outside a satellite process, an event preserializer is registered in place of
                // the host-side services.
                ServiceLocator.Instance.AddInstance<IEventPreserializer>(new EventCloningPreserializer());
            }

            // A disabled restore mode is the fallback when no other mode has been registered.
            if (!ServiceLocator.Instance.Contains<INugetRestoreMode>())
            {
                ServiceLocator.Instance.AddType<INugetRestoreMode, DisabledNugetRestoreMode>(ServiceLocator.LifeStyleType.Singleton);
            }

            ServiceLocator.Instance.AddInstance(new TaskObstructionMonitor());
            ServiceLocator.Instance.AddInstance(new SnapshotFileCopyPolicy(false));
            ServiceLocator.Instance.AddInstance(createBuildEngineRegistry());

            ServiceLocator.Instance.AddInstance<IClientModelPersister>(new ClientModelPersister());
            ServiceLocator.Instance.AddInstance<IModelDataStore>(new ModelDataStore());

            ServiceLocator.Instance.AddInstance(new McpControlSurface());
            // One server instance is shared. It is registered on its own and also passed to the
            // IDE-hosted starter, so both refer to the same server.
            var mcpIpcServer = new McpIpcServer();
            ServiceLocator.Instance.AddInstance(mcpIpcServer);
            ServiceLocator.Instance.AddInstance(new McpIdeHostedIpcServerStarter(mcpIpcServer));

            ServiceLocator.Instance.AddInstance(new ChurnModeSynchronisationFilter());
            ServiceLocator.Instance.AddInstance(new ClientModelSynchroniser());
            ServiceLocator.Instance.AddInstance(new CodeCoverageMerger());
            ServiceLocator.Instance.AddInstance(new ImpactDetector());
            ServiceLocator.Instance.AddInstance(new CoverageReportStructureExtractionMonitor());
            ServiceLocator.Instance.AddInstance<IEngineWorkflow>(new EngineWorkflow());
            ServiceLocator.Instance.AddInstance(new CoverageWatcher());
            ServiceLocator.Instance.AddInstance<IGridClient>(new GridClient());
            ServiceLocator.Instance.AddInstance(new GridManagementSynchroniser(uiState));
            ServiceLocator.Instance.AddInstance<IGlobalWarningManager>(new GlobalWarningManager(assembliesResidentInIDE));
            ServiceLocator.Instance.AddInstance(new SnapshotSynchroniser(solutionFilePath));
            ServiceLocator.Instance.AddInstance(new AdditionalFilesToIncludeForGridProcessingSynchroniser(solutionFilePath));
            
            ServiceLocator.Instance.AddInstance(new LineMapDeallocator());
            ServiceLocator.Instance.AddInstance(new TestTaskRunnerTerminator());
            ServiceLocator.Instance.AddInstance(new EngineStateNotifier());
            ServiceLocator.Instance.AddInstance<ITestPipelineManager>(new TestPipelineManager());
            ServiceLocator.Instance.AddInstance(new StopButtonSynchroniser(typeof(LocalTestExecutionTask)));
            ServiceLocator.Instance.AddInstance(new TestTreeSynchroniser(uiState));
            ServiceLocator.Instance.AddInstance(new LogSummarySynchroniser());
            ServiceLocator.Instance.AddInstance(new MetricsTreeSynchroniser(uiState));
            ServiceLocator.Instance.AddInstance(new HotSpotsSynchroniser(uiState));
            ServiceLocator.Instance.AddInstance(new HotSpotsLineExclusionListTracker());
            ServiceLocator.Instance.AddInstance(new ProcessingQueueSynchroniser(uiState));
            ServiceLocator.Instance.AddInstance(new StatusIndicatorSynchroniser(uiState));
            ServiceLocator.Instance.AddInstance(new ProjectSynchronisationBuffer());
            ServiceLocator.Instance.AddInstance(new FileSystemSynchroniser());
            ServiceLocator.Instance.AddInstance(new GridContractMessageBugReportDataProvider());
            ServiceLocator.Instance.AddInstance(new EngineActionHandler());
            ServiceLocator.Instance.AddInstance(new ReportExporter());
            ServiceLocator.Instance.AddInstance(new CodeNavigationSynchroniser());
            ServiceLocator.Instance.AddInstance(new PerformanceTreeSynchroniser());
            ServiceLocator.Instance.AddInstance(new HotSpotsTestTreeSynchroniser());
            ServiceLocator.Instance.AddInstance(new TestExecutionTaskStateRetainer());
            ServiceLocator.Instance.AddInstance<IInitialisationQueue>(new InitialisationQueue(bufferProgressEvents: true));
            ServiceLocator.Instance.AddInstance(new EngineCoreUtilisationMonitor());
            // Resolves the IProcessingQueue singleton registered earlier and registers that same
            // object again under IBackgroundTaskProcessor. Both interfaces therefore lead to one
            // queue.
            ServiceLocator.Instance.AddInstance<IBackgroundTaskProcessor>(ServiceLocator.Get<IProcessingQueue>());
            ServiceLocator.Instance.AddInstance(new RdiDataPresenter());
            ServiceLocator.Instance.AddInstance(new ExecutingTestTerminator());
            ServiceLocator.Instance.AddInstance(new BulkDirectoryCleanupService());
            ServiceLocator.Instance.AddInstance(new RdiOverlayTracker());
            ServiceLocator.Instance.AddInstance<IRdiLocalDataResolver>(new RdiLocalDataResolver());
            ServiceLocator.Instance.AddInstance(new RdiStorageInspectorSynchroniser(uiState));
            ServiceLocator.Instance.AddInstance(new CpuAffinityAssignmentService(CpuAffinityController.Instance));

            // With a null IDE version this comparison is false, so no engine state synchroniser is
            // added.
            if (ideVersion >= IDEVersion.VS2022)
            {
                ServiceLocator.Instance.AddInstance(new EngineStateSynchroniser());
            }

            if (ideVersion >= IDEVersion.VS2026)
            {
                ServiceLocator.Instance.AddInstance(new VBCSCompilerAffinitiser());
            }
            
            
            if (TestModeDetector.IsInTestMode)
            {
                ServiceLocator.Instance.AddInstance(new EngineTestHarness());
            }

            ServiceLocator.Instance.AddInstance(new SettingsBugReportDataProvider());

            // A known IDE version selects the rolling collector. Without one, the plain
            // DataCollector is used.
            if(isLegacyEngineInputPathSupported)
                ServiceLocator.Instance.AddInstance<IDataCollector>(new RollingDataCollector());
            else
                ServiceLocator.Instance.AddInstance<IDataCollector>(new DataCollector());

            // Called last, so the additional initialisation can resolve every service registered
            // above.
            initialiser.PerformAdditionalInitialisation();
        }
        
        /// <summary>
        /// Builds the module search path from the registered working directory, so
        /// IWorkingDirectory must already be in the locator. Distinct removes repeated paths before
        /// the loader receives the list.
        /// </summary>
        public static void loadModules(IDEVersion? visualStudioVersion = null)
        {
            var moduleLoader = new ModuleLoader(visualStudioVersion);
            var directoryPaths = new List<DirectoryPath>
            {
                ServiceLocator.Get<IWorkingDirectory>().Value
            };
            
            moduleLoader.LoadModules(directoryPaths.Distinct().ToList());
        }

        /// <summary>
        /// Registers the settings containers and the settings block, then loads modules so that
        /// they can contribute their settings. Only after that is the finished engine registered
        /// and the global configuration loaded.
        /// </summary>
        public static void InitialiseSettingsEngine(ClientSettingsMode mode, IDEVersion? vsVersion, FilePath globalConfigFilePath = null)
        {
            var clientSettings = new ClientSettings();
            ServiceLocator.Instance.AddInstance(clientSettings);

            var generalSettings = new CoreSettings();
            ServiceLocator.Instance.AddInstance(generalSettings);

            var configIoSettings = new ClientSettingsBlock(mode);
            ServiceLocator.Instance.AddInstance<IClientSettingsBlock>(configIoSettings);

            var settingsEngine = new SettingsEngine();
            // The settings block and both containers are added to the engine before modules load.
            // Settings contributed by modules then join an engine that already holds the core
            // settings.
            settingsEngine.AddSettingsBlockToEngine(configIoSettings);
            settingsEngine.AddSettingsContainers(clientSettings, generalSettings);
            
            // The modules must be loaded first, because AddSettingsFromModules reads settings from
            // the modules they bring in.
            loadModules(vsVersion);
            settingsEngine.AddSettingsFromModules(vsVersion);
            
            // The engine is registered only once it holds the block, the containers and the module
            // settings.
            ServiceLocator.Instance.AddInstance(settingsEngine);

            // Global configuration is read last, once every setting it may set is known to the
            // engine. The path defaults to null when no path is given.
            configIoSettings.LoadGlobalConfig(globalConfigFilePath);
        }
        
        

        /// <summary>
        /// Returns the registry that AddAllBuildEngines produces, and that result is the instance
        /// registered during initialisation.
        /// </summary>
        private static MSBuildEngineRegistry createBuildEngineRegistry()
        {
            return new MSBuildEngineRegistry().AddAllBuildEngines();
        }
    }
}
