/*
 * Registers the add-in's services with the shared ServiceLocator, either as types (some as
 * singletons) or as objects built on the spot. InitialiseServiceLocator is the entry point. Inside
 * Visual Studio it first registers the VS-bound services and initialises the logger on a shared
 * memory buffer. It then registers the common services, starts the settings engine, adds the
 * output-window log listener and sets up thread affinity. Outside Visual Studio only the common
 * services are registered. The order matters because the thread affinitiser resolved at the end is
 * registered only by the VS-specific step.
 */
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI;
using nCrunch.Client.UI.GridManagement;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Threading;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.CornerPopupWindow;
using JalsaLix.Model.Client;
using nCrunch.VSAddIn.UI.Navigation;

namespace nCrunch.VSAddIn
{
    public static class VsServiceInitialiser
    {
        /// <summary>
        /// Registers the services used in both environments. AddType lines without a lifestyle
        /// argument take the locator's default lifestyle. The AddInstance lines build their objects
        /// right here, so those constructors run during registration in the order listed.
        /// </summary>
        private static void InitialiseCommonServices()
        {
            ServiceLocator.Instance.AddType<GlobalErrorManager, GlobalErrorManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IRegistryWrapper, RegistryWrapper>();
            ServiceLocator.Instance.AddType<ProcessPoolSizeCalculator, ClientSideProcessPoolSizeCalculator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessPool, ProcessPool>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IExternalProcessManager, ExternalProcessManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IGac, Gac>();
            ServiceLocator.Instance.AddType<IErrorHandler, BugReportingErrorHandler>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ITextTrackingPointFactory, TextTrackingPointFactory>();
            ServiceLocator.Instance.AddType<ITestListCoveragePopup, TestListCoveragePopup>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IExceptionCoveragePopup, ExceptionCoveragePopup>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IMainMenu, MainMenu>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ITimerFactory, TimerFactory>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IUserManager, UserManager>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IFileExistenceChecker, FileExistenceChecker>();
            ServiceLocator.Instance.AddType<IHostedEngineFactory, HostedEngineFactory>();
            ServiceLocator.Instance.AddType<IWorkingDirectory, WorkingDirectory>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IVsInstallationFinder, VsInstallationFinder>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IWorkspaceAllocator, ClientWorkspaceAllocator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<ISystemInfo, SystemInfo>(ServiceLocator.LifeStyleType.Singleton);

            // From here on each key gets an object constructed immediately, rather than a type for
            // the locator to build later.
            ServiceLocator.Instance.AddInstance<IAssemblyResolver>(new AssemblyResolver());
            ServiceLocator.Instance.AddInstance<QueuedActionHandler>(new QueuedActionHandler());
            ServiceLocator.Instance.AddInstance<EngineActionRequester>(new EngineActionRequester());
            ServiceLocator.Instance.AddInstance<OfflineGridLoadDataGetter>(new OfflineGridLoadDataGetter());
            ServiceLocator.Instance.AddInstance<OfflineGridAvailabilityGetter>(new OfflineGridAvailabilityGetter());
            ServiceLocator.Instance.AddInstance<UIWindowLauncher>(new UIWindowLauncher());
            ServiceLocator.Instance.AddInstance<ISolution>(new Solution());
            ServiceLocator.Instance.AddInstance<EngineHost>(new EngineHost());
            ServiceLocator.Instance.AddInstance<EngineResetCoordinator>(new EngineResetCoordinator());
            ServiceLocator.Instance.AddInstance<OfflineGridManagementSynchroniser>(new OfflineGridManagementSynchroniser(null));
            ServiceLocator.Instance.AddInstance<IContextualCommandController>(new ContextualCommandController());
            ServiceLocator.Instance.AddInstance<BugReportLogCollector>(new BugReportLogCollector());
            ServiceLocator.Instance.AddInstance<BugReportDataCollector>(new BugReportDataCollector(Assert.GetExecutingAssemblyRequestor()));
            ServiceLocator.Instance.AddInstance<CodeNavigator>(new CodeNavigator());
        }

        /// <summary>
        /// isVSRuntimeEnvironment decides whether the VS-bound services, settings engine, log
        /// listener and thread setup are included. vsVersion is read only inside that branch,
        /// passed to the settings engine, so a null has no effect outside Visual Studio.
        /// </summary>
        public static void InitialiseServiceLocator(bool isVSRuntimeEnvironment, VisualStudioVersion? vsVersion)
        {
            // Runs before the first LogLine, so inside Visual Studio the logger already has its
            // shared memory buffer when registration is logged.
            if (isVSRuntimeEnvironment)
                InitialiseServicesForVSRuntimeEnvironment();

            Logger.LogLine(LogVerbosity.EverythingIPromise, "Started service registration");
            
            InitialiseCommonServices();

            if (isVSRuntimeEnvironment)
            {
                Logger.LogLine(LogVerbosity.EverythingIPromise, "Started VS runtime service registration");

                // Started only after the common services are registered.
                EngineServiceInitialiser.InitialiseSettingsEngine(ClientSettingsMode.Regular, vsVersion);
                
                Logger.LogLine(LogVerbosity.EverythingIPromise, "Registering output window log listener.");
                ServiceLocator.Instance.AddInstance<OutputWindowLogListener>(new OutputWindowLogListener());

                Logger.LogLine(LogVerbosity.EverythingIPromise, "Setting up UI thread and processor affinity from the main thread...");
                // IThreadAffinitiser is registered only by
                // InitialiseServicesForVSRuntimeEnvironment, which is why this lookup sits inside
                // the VS-only branch.
                var threadAffinitiser = ServiceLocator.Get<IThreadAffinitiser>();
                // Records the calling thread as the UI thread, so InitialiseServiceLocator has to
                // be called on that thread.
                threadAffinitiser.MarkUIThread();
                threadAffinitiser.ApplyProcessorAffinityToAllThreads();
            }

            Logger.LogLine(LogVerbosity.EverythingIPromise, "Completed service registration");
        }

        /// <summary>
        /// Registers services tied to the Visual Studio host. It also sets up logging: the shared
        /// memory buffer is registered, handed to Logger, and the calling thread is marked as the
        /// logger's UI thread.
        /// </summary>
        private static void InitialiseServicesForVSRuntimeEnvironment()
        {
            ServiceLocator.Instance.AddType<IConfigIOManager, ConfigIOManager>();
            ServiceLocator.Instance.AddType<IUIMessageDispatcher, UIMessageDispatcher>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IProcessTracker, ProcessTracker>();
            ServiceLocator.Instance.AddType<IAutomationIntegrator, AutomationIntegrator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IPackageIntegrator, PackageIntegrator>(ServiceLocator.LifeStyleType.Singleton);
            ServiceLocator.Instance.AddType<IThreadAffinitiser, ClientThreadAffinitiser>(ServiceLocator.LifeStyleType.Singleton);

            var logBuffer = new SharedMemoryLogBuffer();
            ServiceLocator.Instance.AddInstance<SharedMemoryLogBuffer>(logBuffer);
            Logger.Initialise(logBuffer);
            Logger.MarkUIThread();

            // These remaining objects are constructed only after the logger has been initialised
            // above.
            ServiceLocator.Instance.AddType<IThreadFactory, ThreadFactory>();
            ServiceLocator.Instance.AddInstance<AutomationHost>(new AutomationHost());
            ServiceLocator.Instance.AddInstance<CornerPopupWorkflow>(new CornerPopupWorkflow());
            ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
            ServiceLocator.Instance.AddInstance<IDebugger>(new Debugger());
        }
    }
}
