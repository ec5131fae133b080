/*
 * Fills ServiceLocator with the add-in's services in a fixed order. InitialiseServiceLocator
 * always registers the timer factory and the UI components. When running inside Visual Studio, it
 * also registers the runtime services first, then initialises settings, the output window logger
 * and CPU affinity. AddInstance entries are constructed on the spot, in listed order. An instance
 * that looks up services while being constructed can therefore only find services registered
 * before it.
 */
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.GridManagement;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Threading;
using nCrunch.Core.WorkspaceManagement;
using JalsaLix.Model.Client;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.CornerPopupWindow;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.Navigation;
using nCrunch.VSAddIn.UI.Rdi;

namespace nCrunch.VSAddIn
{
    public static class VsServiceInitialiser
    {
        /// <summary>
        /// AddType entries register a mapping from interface to type, some as singletons.
        /// AddInstance entries register the object built on that line.
        /// </summary>
        private static void initialiseServiceLocatorForUIComponents()
        {
            ServiceLocator.Instance.AddType<GlobalErrorManager, GlobalErrorManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
            ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ClientSideProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IExternalProcessManager, ExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IGac, Gac>();
            // Once this is registered, PackageIntegrator.DoWithErrorHandling routes exceptions
            // here instead of to Logger.
            ServiceLocator.Instance.AddType<IErrorHandler, BugReportingErrorHandler>(ServiceLocator.LifeStyleType.Singleton);

            ServiceLocator.Instance.AddType<IPopupShower, PopupShower>();
            ServiceLocator.Instance.AddType<ITextTrackingPointFactory, TextTrackingPointFactory>();
            ServiceLocator.Instance.AddType<ITestListCoveragePopup, TestListCoveragePopup>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IExceptionCoveragePopup, ExceptionCoveragePopup>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IRdiFrameSelectionPopup, RdiFrameSelectionPopup>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IRdiDataPointSearchPopup, RdiDataPointSearchPopup>(ServiceLocator.LifeStyleType.Singleton);

            // The singleton that PackageIntegrator.OnStartupCompleted resolves to register menu
            // options.
            ServiceLocator.Instance.AddType<IMainMenu, MainMenu>(ServiceLocator.LifeStyleType.Singleton);

            ServiceLocator.Instance.AddType<IUserManager, UserManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IFileExistenceChecker, FileExistenceChecker>();

            ServiceLocator.Instance.AddType<IHostedEngineFactory, HostedEngineFactory>();
            ServiceLocator.Instance.AddType<IWorkingDirectory, WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IVsInstallationFinder, VsInstallationFinder>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IWorkspaceAllocator, ClientWorkspaceAllocator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ISystemInfo, SystemInfo>(ServiceLocator.LifeStyleType.Singleton);

            ServiceLocator.Instance.AddInstance<IAssemblyResolver>(new AssemblyResolver() );
            // Both handlers once: the engine's (Client and add-in code) and nCrunch.Common's (the licence client's).
            ServiceLocator.Instance.AddInstance(new nCrunch.Core.Threading.QueuedActionHandler());
            ServiceLocator.Instance.AddInstance(new nCrunch.Common.QueuedActionHandler());
            ServiceLocator.Instance.AddInstance(new EngineActionRequester());
            
            UserManagerAdapterHelper.InitialiseServiceLocator();

            ServiceLocator.Instance.AddInstance(new LicenseRevocationHandler());
            ServiceLocator.Instance.AddInstance(new UIWindowLauncher());
            ServiceLocator.Instance.AddInstance<ISolution>(new Solution());
            ServiceLocator.Instance.AddInstance(new EngineHost());
            ServiceLocator.Instance.AddInstance<IEngineResetCoordinator>(new EngineResetCoordinator());
            ServiceLocator.Instance.AddInstance(new OfflineGridManagementSynchroniser(null));
            ServiceLocator.Instance.AddInstance<IContextualCommandController>(new ContextualCommandController());
            ServiceLocator.Instance.AddInstance(new BugReportLogCollector());
            ServiceLocator.Instance.AddInstance(new BugReportDataCollector("UI"));
            ServiceLocator.Instance.AddInstance(new CodeNavigator());
        }

        /// <summary>
        /// vsVersion may be null and is passed unchanged to the settings engine. Runtime services
        /// go first so Logger is initialised with the shared memory buffer before the debug lines
        /// below are written.
        /// </summary>
        public static void InitialiseServiceLocator(bool isVSRuntimeEnvironment, IDEVersion? vsVersion)
        {
            ServiceLocator.Instance.AddType<ITimerFactory, TimerFactory>(ServiceLocator.LifeStyleType.Singleton);

            if (isVSRuntimeEnvironment)
                initialiseServiceLocatorForVSRuntimeEnvironment();

            Logger.LogLine(LogVerbosity.Debug, "Initialising UI Services");
            initialiseServiceLocatorForUIComponents();

            if (isVSRuntimeEnvironment)
            {
                Logger.LogLine(LogVerbosity.Debug, "Initialising Settings Engine");
                // Runs after both registration passes, so anything registered in them can be
                // resolved.
                EngineServiceInitialiser.InitialiseSettingsEngine(ClientSettingsMode.VisualStudioExtension, vsVersion, null);

                Logger.LogLine(LogVerbosity.Debug, "Initialising output window logger");
                ServiceLocator.Instance.AddInstance(new OutputWindowLogListener());
                ServiceLocator.Instance.AddInstance(new LogSystemShutOffValve());

                Logger.LogLine(LogVerbosity.Debug, "Affinitizing Threads");
                // ICpuCoreAffinitiser is registered only by
                // initialiseServiceLocatorForVSRuntimeEnvironment, which is why this code sits
                // inside the runtime branch. The calling thread is marked before affinity is
                // applied to all threads.
                var cpuCoreAffinitiser = ServiceLocator.Get<ICpuCoreAffinitiser>();
                cpuCoreAffinitiser.MarkUIThread();
                cpuCoreAffinitiser.ApplyProcessorAffinityToAllThreads();
            }

            Logger.LogLine(LogVerbosity.Debug, "NCrunch Services Initialised");
        }

        /// <summary>
        /// Registers the services that exist only inside Visual Studio, including the logger set-up
        /// and the dispatchers that PackageIntegrator relies on.
        /// </summary>
        private static void initialiseServiceLocatorForVSRuntimeEnvironment()
        {
            ServiceLocator.Instance.AddType<IConfigIOManager, ConfigIOManager>();
            ServiceLocator.Instance.AddType<IUIMessageDispatcher, UIMessageDispatcher>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessTracker, ProcessTracker>();

            // One AutomationIntegrator object is registered under both interfaces, so the object
            // initialised through IAutomationIntegrator is the same one resolved as
            // IAutomationIntegratorShared.
            var automationIntegrator = new AutomationIntegrator();
            ServiceLocator.Instance.AddInstance<IAutomationIntegrator>(automationIntegrator);
            ServiceLocator.Instance.AddInstance<IAutomationIntegratorShared>(automationIntegrator);

            // The singleton PackageIntegrator that receives shell property callbacks.
            ServiceLocator.Instance.AddType<IPackageIntegrator, PackageIntegrator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<CpuCoreAllocator, CpuCoreAllocator>(ServiceLocator.LifeStyleType.Singleton);

            ServiceLocator.Instance.AddInstance<ICpuCoreAffinitiser>(new ClientCpuCoreAffinitiser(CpuAffinityAssignmentMode.Automatic));

            var sharedMemoryLogBuffer = new SharedMemoryLogBuffer();
            ServiceLocator.Instance.AddInstance(sharedMemoryLogBuffer);
            // Logger is bound to the buffer before it logs anything. MarkUIThread then marks
            // whichever thread called InitialiseServiceLocator.
            Logger.Initialise(sharedMemoryLogBuffer);
            Logger.MarkUIThread();

            ServiceLocator.Instance.AddType<IThreadFactory, ThreadFactory>();
            ServiceLocator.Instance.AddInstance(new SystemEnabler());
            ServiceLocator.Instance.AddInstance(new CornerPopupWorkflow());
            // The dispatcher that PackageIntegrator.Terminate waits on. It exists only in the
            // runtime branch.
            ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
            ServiceLocator.Instance.AddInstance<IExpressMessageDispatcher>(new ExpressMessageDispatcher());

            ServiceLocator.Instance.AddInstance<IDebugger>(new DebuggerIntegration());
        }
    }
}
