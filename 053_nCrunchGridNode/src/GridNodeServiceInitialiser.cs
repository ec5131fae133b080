/*
 * Builds the grid node's service registrations and settings at startup.
 * InitialiseServiceLocatorForRuntimeEnvironment registers registry, GAC and Visual Studio lookup
 * types, then calls InitialiseServiceLocator. That method registers the core types, then calls
 * InitialiseGridNodeSettingsEngine so settings are loaded before anything reads CoreSettings. The
 * runtime path then attaches log listeners, loads modules, creates snapshot hash storage and loads
 * test framework descriptions. All state is shared through ServiceLocator.Instance, so each step
 * can only resolve what an earlier step registered, and the order of calls within each method
 * matters.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Common.Threading;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Core;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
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
using nCrunch.TestRuntime;
using nCrunch.Threading;
using Environment = System.Environment;
using nCrunch.Compiler;
using CpuAffinityController = nCrunch.TestRuntime.DotNetCore.CpuAffinityController;
using QueuedActionHandler = nCrunch.Core.Threading.QueuedActionHandler;

namespace nCrunch.GridNode
{
    /// <summary>
    /// Static entry points only; the three methods nest, each calling the next, and all of them
    /// write into the same global ServiceLocator.Instance.
    /// </summary>
    public static class GridNodeServiceInitialiser
    {
        /// <summary>
        /// Registrations passing LifeStyleType.Singleton are distinguished from those that omit it
        /// and take the locator's default lifestyle, so choose the lifestyle deliberately when
        /// adding a type here.
        /// </summary>
        public static void InitialiseServiceLocator(SettingsBlock overriddenSettings)
        {
            InstallPathHelper.SetNCrunchInstallPath();

            ServiceLocator.Instance.AddType<IConfigIOManager, NullConfigIOManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ITestFrameworkDescriptionManager, TestFrameworkDescriptionManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<INetworkServer, NetworkServer>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<INodeTaskProcessor, NodeTaskProcessor>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IWorkspaceManager, WorkspaceManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IWorkspaceAllocator, GridNodeWorkspaceAllocator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IBuildProcessLauncher, BuildProcessLauncher>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IBuildEnvironment, BuildEnvironment>();
            ServiceLocator.Instance.AddType<IExternalProcessManager, ExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessTracker, ProcessTracker>();
            ServiceLocator.Instance.AddType<ITestRunnerProcess, TestRunnerProcess>();
            ServiceLocator.Instance.AddType<IAssemblyVersionReader, AssemblyVersionReader>();
            ServiceLocator.Instance.AddType<ITimerFactory, TimerFactory>();
            ServiceLocator.Instance.AddType<IDirectoryWatcher, DirectoryWatcher>();
            ServiceLocator.Instance.AddType<IProxyTestProcessLocator, ProxyTestProcessLocator>();
            ServiceLocator.Instance.AddType<INodeSnapshotManager, NodeSnapshotManager>();
            ServiceLocator.Instance.AddType<IWorkingDirectory, nCrunch.Common.IO.WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<nCrunch.Core.PlatformTypes.DotNetCore.IDotNetCoreSdk, nCrunch.Core.PlatformTypes.DotNetCore.DotNetCoreSdk>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ICrunchAssemblyDepsCache, CrunchAssemblyDepsCache>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IDotNetCoreSdkVersionSelector, GridNodeDotNetCoreSdkVersionSelector>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IMSBuildCommandTool, MSBuildCommandTool>();
            ServiceLocator.Instance.AddType<IRdiLogFileReader, RdiLogFileReader>();
            ServiceLocator.Instance.AddType<IFreeDiskSpaceProvider, FreeDiskSpaceProvider>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<RdiQueryDispatcher, RdiQueryDispatcher>(ServiceLocator.LifeStyleType.Singleton);

            // Settings must be built and loaded at this point, because the log verbosity below and
            // the RdiSplitStorageRoot constructor both read CoreSettings through the locator and
            // would fail to resolve it earlier.
            InitialiseGridNodeSettingsEngine(overriddenSettings);

            // The logger is attached to the buffer before the remaining instances are created, and
            // the buffer is registered so later code, such as the runtime initialiser, can add
            // listeners to the same object.
            var logBuffer = new SharedMemoryLogBuffer(10000);
            ServiceLocator.Instance.AddInstance<SharedMemoryLogBuffer>(logBuffer);
            Logger.Initialise(logBuffer);
            // Verbosity is copied once from the loaded CoreSettings into static state, so a later
            // change to LogVerbosity is not picked up by this line.
            SharedMemoryLogBuffer.SetStaticLogVerbosity(ServiceLocator.Get<CoreSettings>().LogVerbosity.Get());

            ServiceLocator.Instance.AddInstance<IErrorHandler>(new ErrorHandler {RouteErrors = true});
            ServiceLocator.Instance.AddInstance<ICpuCoreAffinitiser>(new BasicCpuAffinitiser());
            ServiceLocator.Instance.AddInstance<IThreadFactory>(new ThreadFactory());
            ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
            ServiceLocator.Instance.AddInstance<IExpressMessageDispatcher>(new ExpressMessageDispatcher());
            ServiceLocator.Instance.AddInstance<SnapshotFileCopyPolicy>(new SnapshotFileCopyPolicy(true));
            ServiceLocator.Instance.AddInstance<QueuedActionHandler>(new QueuedActionHandler());
            ServiceLocator.Instance.AddInstance<INodeActivityTracker>(new NodeActivityTracker());
            ServiceLocator.Instance.AddInstance<ISystemInfo>(new SystemInfo());
            ServiceLocator.Instance.AddInstance<MSBuildEngineRegistry>(new MSBuildEngineRegistry().AddAllBuildEngines());
            ServiceLocator.Instance.AddInstance<IAssemblyResolver>(new AssemblyResolver());
            ServiceLocator.Instance.AddInstance<BulkDirectoryCleanupService>(new BulkDirectoryCleanupService());
            ServiceLocator.Instance.AddInstance<CpuAffinityAssignmentService>(new CpuAffinityAssignmentService(CpuAffinityController.Instance));
            // The `true` flag is passed alongside the RDI storage settings; the settings value is
            // read here, after loading, and fixed into this single instance.
            ServiceLocator.Instance.AddInstance<RdiSplitStorageRoot>(new RdiSplitStorageRoot(ServiceLocator.Get<CoreSettings>().RdiStorageSettings.Get(), true));

            CpuCoreAllocator.TryRegisterForCoreControl();

            // Resolves the INodeTaskProcessor singleton registered earlier and registers that same
            // object under IBackgroundTaskProcessor, so both interfaces share one processor. This
            // must stay after the INodeTaskProcessor registration.
            ServiceLocator.Instance.AddInstance<IBackgroundTaskProcessor>(ServiceLocator.Get<INodeTaskProcessor>());
        }

        /// <summary>
        /// Creates the settings containers and the node's settings block, registers each one, wires
        /// them into a SettingsEngine, and only then loads the block, so values are read with every
        /// container already attached.
        /// </summary>
        public static void InitialiseGridNodeSettingsEngine(SettingsBlock overriddenSettings)
        {
            var gridNodeSettings = new GridNodeSettings();
            ServiceLocator.Instance.AddInstance<GridNodeSettings>(gridNodeSettings);

            // The static default is set before CoreSettings is constructed on the next line, so
            // that instance is created after the default equals the machine's processor core
            // count.
            CoreSettings.DefaultMaxNumberOfProcessingThreads = (uint) (CPUCoreAssignment.NumberOfProcessorCores);

            var coreSettings = new CoreSettings();
            ServiceLocator.Instance.AddInstance<CoreSettings>(coreSettings);

            var gridNodeSettingsBlock = new GridNodeSettingsBlock();
            ServiceLocator.Instance.AddInstance<GridNodeSettingsBlock>(gridNodeSettingsBlock);

            var engine = new SettingsEngine();

            // A null block is skipped. When one is given, it is added to the engine ahead of the
            // node's own block.
            if (overriddenSettings != null)
                engine.AddSettingsBlockToEngine(overriddenSettings);

            engine.AddSettingsBlockToEngine(gridNodeSettingsBlock);
            engine.AddSettingsContainers(gridNodeSettings, coreSettings);
            ServiceLocator.Instance.AddInstance<SettingsEngine>(engine);

            // Loading comes last; calling Load before the engine is set up would read values with
            // no containers attached.
            gridNodeSettingsBlock.Load();
        }

        /// <summary>
        /// Entry point for a full node process. It adds the registry, GAC and Visual Studio lookups
        /// first, then does the base setup, then builds the parts that need loaded settings and
        /// registered services.
        /// </summary>
        public static void InitialiseServiceLocatorForRuntimeEnvironment(ISharedMemoryLogListener[] logListeners, SettingsBlock overriddenSettings)
        {
            ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
            ServiceLocator.Instance.AddType<IGac, Gac>();
            ServiceLocator.Instance.AddType<IVsInstallationFinder, VsInstallationFinder>(ServiceLocator.LifeStyleType.Singleton);

            
            InitialiseServiceLocator(overriddenSettings);

            // logListeners must not be null, because foreach over a null array throws
            // NullReferenceException; an empty array simply adds no listeners.
            foreach (var listener in logListeners)
                ServiceLocator.Get<SharedMemoryLogBuffer>().RegisterListener(listener);

            // File logging is an optional extra listener, writing to the configured output
            // directory with "NODE" as its name argument.
            if (ServiceLocator.Get<CoreSettings>().LogToFile.Get())
                ServiceLocator.Get<SharedMemoryLogBuffer>().RegisterListener(new nCrunch.Core.Logging.RollingFileLogListener(ServiceLocator.Get<CoreSettings>().LogOutputDirectory.Get(), "NODE"));

            (new ModuleLoader())
                .LoadModules();

            // When SnapshotStorageDirectory is null, which is its initial value, the path falls
            // back to the "Snapshots" subdirectory of the workspace base path from the
            // IWorkspaceAllocator singleton. For example, a base path of D:\Work gives
            // D:\Work\Snapshots.
            DirectoryPath snapshotStorageDirectory = ServiceLocator.Get<GridNodeSettings>().SnapshotStorageDirectory.Get() ?? ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath().GetDirectory("Snapshots");
            // The hash cache IO manager and the hash cache are both given the same directory.
            ServiceLocator.Instance.AddInstance<IHashCacheIOManager>(new HashCacheIOManager(snapshotStorageDirectory));
            ServiceLocator.Instance.AddInstance<IHashCache>(new HashCache(snapshotStorageDirectory));

            // Registered after both hash cache services exist.
            ServiceLocator.Instance.AddInstance<INodeSnapshotStore>(new NodeSnapshotStore());

            // Runs last, after modules are loaded and every service above is registered.
            ServiceLocator.Get<ITestFrameworkDescriptionManager>().EnsureDescriptionsAreLoaded();
        }
    }
}
