// Stand-in for Visual Studio as the host of the add-in (nCrunch.VSAddIn). Visual Studio can't run here, so this does
// the host's part and no more: the service registration of the VS package (007/031 CrunchPackage.Initialize,
// ServiceInitialiser, WpfServiceInitialiser, VsServiceInitialiser, PackageIntegrator and AutomationIntegrator), with
// stand-ins only for what Visual Studio itself provides (StandIns.cs): tool window frames, the menu command
// service, the DTE's solution events and project data, UI scaling, the output window and the popup placement.
// The WPF editor parts (IVsWpfUIIntegrator, editor windows, RDI overlay) are not registered: WPF doesn't run here.
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.MCP;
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
using nCrunch.Core.Events;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.Core.Logging;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Threading;
using nCrunch.Core.WorkspaceManagement;
using JalsaLix.Model.Client;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.Menu;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.CornerPopupWindow;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.HotSpots;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.Navigation;
using nCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.VSAddIn.UI.Rdi;
using nCrunch.VSAddIn.UI.RuntimeDataInspection;
using nCrunch.VSAddIn.UI.StatusIndicator;
using nCrunch.VSAddIn.UI.TestTree;

namespace NCrunch.VsHost
{
	/// <summary>
	/// The package: registers the add-in's services as the VS package does, opens a solution through the DTE stand-in
	/// and gives out the tool windows in frames of its main window.
	/// </summary>
	public class VsHost : IPackageServiceProvider
	{
		private readonly MenuCommandService _menuCommandService = new MenuCommandService(new ServiceContainer());

		public VsHost()
		{
			MainWindow = new Form { Text = "Visual Studio (stand-in host)", Width = 1000, Height = 700 };
			Dte = new StandInDte(MainWindow);
		}

		public Form MainWindow { get; }
		public StandInDte Dte { get; }

		/// <summary>
		/// Runs on the UI thread, as Package.Initialize does.
		/// </summary>
		public void Initialise()
		{
			MainWindow.CreateControl();

			// CrunchPackage.Initialize
			ServiceLocator.Instance.AddInstance<IUIScaling>(new MockUIScaling());
			ServiceLocator.Instance.AddInstance<IMenuCommandFactory>(new StandInMenuCommandFactory());
			ServiceLocator.Instance.AddInstance<IVsMenu>(new AddInMenu());
			ServiceLocator.Instance.AddInstance(CommandsMenuStructure.ReadFromResource(typeof(AddInMenu).Assembly, "Commands.vsct"));
			ProductInformation.ProductId = "ncrunch22";
			ServiceLocator.Instance.AddInstance<IPackageServiceProvider>(this);
			ServiceLocator.Instance.AddInstance<IVsIntegrationDebugger>(new StandInDebugger());

			// ServiceInitialiser, WpfServiceInitialiser (its WPF editor services are left out)
			ServiceLocator.Instance.AddInstance<IMSBuildProjectDataProxy>(new StandInProjectDataProxy());
			Environment.SetEnvironmentVariable("NCrunch.MasterProcessId", Process.GetCurrentProcess().Id.ToString());
			McpIdeHostedEnvironment.EnableForCurrentProcess();
			ServiceLocator.Instance.AddType<LoadingJellybean, LoadingJellybean>(ServiceLocator.LifeStyleType.Transient);

			// VsServiceInitialiser
			initialiseServiceLocatorForVSRuntimeEnvironment();
			VsServiceInitialiser.InitialiseServiceLocator(false, IdeVersion);
			// Visual Studio's PopupShower places popups at the WPF text view; here the Rider host's copy places them
			ServiceLocator.Instance.AddType<IPopupShower, RiderPopupShower>();
			EngineServiceInitialiser.InitialiseSettingsEngine(ClientSettingsMode.VisualStudioExtension, IdeVersion, null);
			ServiceLocator.Instance.AddInstance(new LogSystemShutOffValve());
			var cpuCoreAffinitiser = ServiceLocator.Get<ICpuCoreAffinitiser>();
			cpuCoreAffinitiser.MarkUIThread();
			cpuCoreAffinitiser.ApplyProcessorAffinityToAllThreads();

			// PackageIntegrator.Initialise (the editor window manager is the WPF editor's)
			ServiceLocator.Instance.AddInstance(new ColorCoordinator(IdeVersion));
			IdeDescriptor = new IDEDescriptor(IdeVersion, false);

			// AutomationIntegrator.Initialise and PackageIntegrator.OnStartupCompleted
			Dte.Initialise();
			ServiceLocator.Get<IMainMenu>().RegisterMenuOptions();
		}

		private static void initialiseServiceLocatorForVSRuntimeEnvironment()
		{
			ServiceLocator.Instance.AddType<IConfigIOManager, ConfigIOManager>();
			ServiceLocator.Instance.AddType<IUIMessageDispatcher, UIMessageDispatcher>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddType<IProcessTracker, ProcessTracker>();
			ServiceLocator.Instance.AddType<CpuCoreAllocator, CpuCoreAllocator>(ServiceLocator.LifeStyleType.Singleton);
			ServiceLocator.Instance.AddInstance<ICpuCoreAffinitiser>(new ClientCpuCoreAffinitiser(CpuAffinityAssignmentMode.Mixed));

			// The output window pane stand-in: the log goes to standard output.
			var sharedMemoryLogBuffer = new SharedMemoryLogBuffer();
			ServiceLocator.Instance.AddInstance(sharedMemoryLogBuffer);
			Logger.Initialise(sharedMemoryLogBuffer);
			Logger.MarkUIThread();
			sharedMemoryLogBuffer.RegisterListener(new CoreConsoleLogListener());

			ServiceLocator.Instance.AddType<IThreadFactory, ThreadFactory>();
			ServiceLocator.Instance.AddInstance(new SystemEnabler());
			ServiceLocator.Instance.AddInstance(new CornerPopupWorkflow());
			ServiceLocator.Instance.AddInstance<ICoreMessageDispatcher>(new CoreMessageDispatcher());
			ServiceLocator.Instance.AddInstance<IExpressMessageDispatcher>(new ExpressMessageDispatcher());
			ServiceLocator.Instance.AddInstance<IDebugger>(new DebuggerIntegration());
		}

		/// <summary>
		/// The package's Dispose (PackageIntegrator.Terminate): the engine is disabled and shut down.
		/// </summary>
		public void Terminate()
		{
			nCrunch.Core.Threading.QueuedActionHandler.UIIsGone = true;
			if (Dte.IsSystemEnabled)
				EventRouter.Publish(new SystemDisabledEvent(false));
			EventRouter.Publish(new ShuttingDownEvent());
			ServiceLocator.Get<ICoreMessageDispatcher>().BlockUntilQueueIsEmpty();
		}

		/// <summary>
		/// The solution opens as the DTE reports it; the engine then starts as the add-in decides (licence, auto-enable).
		/// </summary>
		public void OpenSolution(FilePath solutionFilePath)
		{
			Dte.OpenSolution(solutionFilePath);
		}

		public IDEVersion IdeVersion => IDEVersion.VS2022;
		public IDEDescriptor IdeDescriptor { get; set; }
		public string VisualStudioVersionString => IdeVersion.ToString().Replace("VS", "");
		public bool IsSolutionBuilding => false;
		public IMenuCommandService MenuCommandService => _menuCommandService;

		public IVsWindowFrameWrapper CreateResultsToolWindow() => StandInWindowFrame.For<TestsWindow>(MainWindow);
		public IVsWindowFrameWrapper CreateMetricsToolWindow() => StandInWindowFrame.For<MetricsTreeWindow>(MainWindow);
		public IVsWindowFrameWrapper CreateProcessingQueueToolWindow() => StandInWindowFrame.For<ProcessingQueueWindow>(MainWindow);
		public IVsWindowFrameWrapper CreateComponentConfigToolWindow() => StandInWindowFrame.For<ConfigurationWindow>(MainWindow);
		public IVsWindowFrameWrapper CreateStatusIndicatorToolWindow() => StandInWindowFrame.For<StatusIndicatorWindow>(MainWindow);
		public IVsWindowFrameWrapper CreateGridManagementToolWindow() => StandInWindowFrame.For<DistributedProcessingWindow>(MainWindow);
		public IVsWindowFrameWrapper CreateHotSpotsWindow() => StandInWindowFrame.For<HotSpotsWindow>(MainWindow);
		public IVsWindowFrameWrapper CreateRdiStorageInspectorWindow() => StandInWindowFrame.For<RdiStorageInspectorWindow>(MainWindow);
	}
}
