/*
 * Hosts the Visual Studio package and supplies the IDE services, tool windows and DPI scaling
 * values that the rest of the client asks for. InitializeAsync switches to the UI thread and runs
 * initialise, which registers callbacks, menus and services in ServiceLocator and starts the
 * package integrator. It then posts the automation integration back onto the UI thread through a
 * hidden WinForms control, so that step runs after InitializeAsync has returned. Log lines written
 * before Logger is ready are held in a static list and flushed in that posted step. Every WPF
 * window of the application is tracked and gets an Alt+U preview key handler, which depends on
 * settings, and a DPI change handler; the tracked set is resynced whenever the main window is
 * activated or deactivated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Ionic.Zip;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.TextManager.Interop;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.Settings;
using nCrunch.VSIntegration2010;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.Menu;
using nCrunch.VSAddIn.Synchronisation;
using nCrunch.VSAddIn.UI;
using nCrunch.VSIntegration;
using TimeSpanExtensions = nCrunch.Common.TimeSpanExtensions;
using Application = System.Windows.Application;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Task = System.Threading.Tasks.Task;

namespace nCrunch.VSIntegration2022
{
    // Registers the package for background auto-load, its menu resource, the About box entry and
    // each tool window pane as a tabbed window; the tool window panes are later opened through
    // getWindow.
    [ProvideLoadKey("Standard", "1.0", "NCrunch", "Sollavia Software", 1)]
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\10.0")]
    [ProvideAutoLoad("{ADFC4E64-0397-11D1-9F4E-00A0C911004F}", PackageAutoLoadFlags.BackgroundLoad)]   
    [InstalledProductRegistration(true, null, null, null)]
    [ProvideMenuResource(1000, 1)]
    [ProvideToolWindow(typeof(TestsToolWindowPane), Style = VsDockStyle.Tabbed, Window = "0CBD8C98-D4A2-4C00-A0B3-2390878C36F9")]
    [ProvideToolWindow(typeof(MetricsToolWindowPane), Style = VsDockStyle.Tabbed, Window = "0D0A94DD-2926-4025-9C6E-7852ADF0B3CB")]
    [ProvideToolWindow(typeof(ProcessingQueueToolWindowPane), Style = VsDockStyle.Tabbed, Window = "8AABA089-222F-4B19-8BF6-80276D790DC6")]
    [ProvideToolWindow(typeof(ComponentConfigToolWindowPane), Style = VsDockStyle.Tabbed, Window = "901EAE60-BAFC-4290-9E6A-936B82B14FE1")]
    [ProvideToolWindow(typeof(StatusIndicatorToolWindowPane), Style = VsDockStyle.Tabbed, Window = "739CD8A9-A5A5-4856-B029-03EB2596F1C6")]
    [ProvideToolWindow(typeof(GridManagementToolWindowPane), Style = VsDockStyle.Tabbed, Window = "2AB5DFF5-3CD0-41A8-BAE8-5888B043919B")]
    [ProvideToolWindow(typeof(HotSpotsToolWindowPane), Style = VsDockStyle.Tabbed, Window = "5E181628-52B8-462E-AB4A-E9F6B0C0E140")]
    [ProvideToolWindow(typeof(RdiStorageInspectorWindowPane), Style = VsDockStyle.Tabbed, Window = "3bf95198-b2d9-43ca-8669-f94e264f4473")]
    [Guid("14d2cab3-ee7f-496e-bf5d-c67d2cbdd84d")]  
    public class CrunchPackage : AsyncPackage, IVsInstalledProduct
    {
        // Every WPF window that has been given handlers by addWpfEventHandlers, kept so that
        // globalHotKeyEnableChanged can attach or detach the key handler on each one, and pruned
        // by resyncKeyBindingHandlers when windows close.
        private readonly List<Window> _windowsWithAssignedHandlers = new List<Window>();
        // Static and filled lazily by GetWpfTextView on first use, so every later call and every
        // instance of the package reuse the same adapter service.
        public static IVsEditorAdaptersFactoryService EditorAdapter;
        private IPackageIntegrator _packageIntegrator;
        private AddInMenu _addInMenu;
        // The last horizontal DPI scale seen for each window, used to raise UiScalingChangedEvent
        // only when a window's scale actually changes.
        private readonly Dictionary<Window, double> _windowScalingFactors = new Dictionary<Window, double>();
        // Static buffer for messages sent to logLine before Logger is initialised; it is replayed
        // and cleared by the step that InitializeAsync posts to the UI thread.
        private static readonly List<string> _cachedLogMessages = new List<string>();
        public VsPackageServiceProvider PackageServiceProvider { get; private set; }
        // Created on the UI thread so that its BeginInvoke queues work back onto that thread.
        private Control _control;
        private UIScaling _uiScaling;
        // Set at the start of InitializeAsync and used by both startup time log lines.
        private DateTime _startTime;

        // A failure to reach the UI thread is written to the IDE activity log rather than thrown,
        // and a failure in the deferred step is logged the same way, so neither one faults package
        // loading.
        protected override async Task InitializeAsync( CancellationToken token, IProgress<ServiceProgressData> progress )
        {
            try
            {
                _startTime = DateTime.Now;
                // Times only the switch to the main thread; the elapsed value is logged later by
                // the deferred step.
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                await JoinableTaskFactory.SwitchToMainThreadAsync( DisposalToken ) ;
                stopWatch.Stop();

                // Runs on the UI thread, because it reads Application.Current windows and asks the
                // package for the DTE service.
                initialise();

                // CreateControl forces the window handle to exist now, which BeginInvoke needs
                // before it can queue work on this thread.
                _control = new Control();
                _control.CreateControl();
                // The background thread does nothing but queue the delegate, so automation
                // integration runs in a later UI message rather than inside this call.
                new Thread( () =>
                {
                    _control.BeginInvoke( new Action( () =>
                    {
                        try
                        {
                            // Skips the integration when the package has been zombied before the
                            // queued message runs.
                            if ( Zombied )
                                return;

                            _packageIntegrator.IntegrateWithVSAutomation();
                            Logger.LogLine( LogVerbosity.Low,
                                string.Format( "Total startup time including initialisation took: {0:g}", DateTime.Now - _startTime ) );
                            Logger.LogLine( LogVerbosity.Low, string.Format( "Switching to UI thread took: {0:c}", stopWatch.Elapsed ) );

                            // Replays lines that logLine cached before Logger was initialised,
                            // then empties the buffer so they are not written twice.
                            _cachedLogMessages.ForEach( l => Logger.LogLine( LogVerbosity.Low, l ) );
                            _cachedLogMessages.Clear();
                        }
                        catch ( Exception e )
                        {
                            // Exceptions here come from a queued message, outside the outer try,
                            // so they are caught and logged separately.
                            var log = GetService( typeof(SVsActivityLog) ) as IVsActivityLog;
                            logToActivityLog( log,
                                string.Format( "An exception was thrown during NCrunch UI initialisation: {0}", e ) );
                        }
                    } ) );
                } ).Start();
            }
            catch ( Exception e )
            {
                // Uses the async service lookup because this catch runs inside the async method
                // and may not be on the UI thread.
                var log = await GetServiceAsync( typeof(SVsActivityLog) ) as IVsActivityLog;
                logToActivityLog( log,
                    string.Format( "An exception was thrown during NCrunch trying to switch to the UI thread: {0}",
                        e ) );
            }
        }

        // Does nothing when the activity log service could not be obtained; otherwise writes an
        // error entry with the package's ToString() as the source.
        private void logToActivityLog( IVsActivityLog log, string message )
        {
            if ( log == null )
                return;

            log.LogEntry( (uint) __ACTIVITYLOG_ENTRYTYPE.ALE_ERROR, ToString(), message );
        }

        // Order matters in the shown steps: the service provider is built and registered before
        // ServiceInitialiser.InitialiseServiceLocator runs and before IPackageIntegrator is
        // resolved and initialised, and window handlers are attached only after ClientSettings can
        // be resolved.
        private void initialise()
        {
            _uiScaling = new UIScaling();
            ServiceLocator.Instance.AddInstance<IUIScaling>( _uiScaling );

            // The version callbacks are lambdas, so they read IdeVersion when called, not now; it
            // is assigned a few lines below.
            PackageServiceProvider = new VsPackageServiceProvider
            {
                CallbackGetWpfTextView = GetWpfTextView,
                CallbackGetOutliningManager = GetOutliningManager,
                CallbackCreateComponentConfigToolWindow = CreateComponentConfigToolWindow,
                CallbackCreateGridManagementToolWindow = CreateGridManagementToolWindow,
                CallbackCreateMetricsToolWindow = CreateMetricsToolWindow,
                CallbackCreateProcessingQueueToolWindow = CreateProcessingQueueToolWindow,
                CallbackCreateStorageInspectorWindow = CreateStorageInspectorWindow,
                CallbackCreateResultsToolWindow = CreateResultsToolWindow,
                CallbackCreateStatusIndicatorToolWindow = CreateStatusIndicatorToolWindow,
                CallbackCreateHotSpotsWindow = CreateHotSpotsWindow,
                CallbackGetServiceGlobal = GetServiceGlobal,
                CallbackGetServiceLocal = GetServiceLocal,
                CallbackVisualStudioVersion = () => IdeVersion,
                CallbackVisualStudioVersionString = () => VisualStudioVersionString,
                CallbackIsSolutionBuilding = () => IsSolutionBuilding
            };

            // GetVisualStudioVersion always returns VS2022, so in this build the switch below sets
            // ProductId to "ncrunch22".
            IdeVersion = ServiceInitialiser.GetVisualStudioVersion();
            new ZipFile();
            _addInMenu = new AddInMenu();
            ServiceLocator.Instance.AddInstance<IMenuCommandFactory>( new VsMenuCommandFactory() );
            ServiceLocator.Instance.AddInstance<IVsMenu>( _addInMenu );
            ServiceLocator.Instance.AddInstance<VsBuildMonitor>( new VsBuildMonitor( PackageServiceProvider ) );
            ServiceLocator.Instance.AddInstance<CommandsMenuStructure>( CommandsMenuStructure.ReadFromResource( Assembly.GetExecutingAssembly(), "Commands.vsct" ) );

            // An IdeVersion value not listed here leaves ProductInformation.ProductId unchanged.
            switch ( IdeVersion )
            {
                case IDEVersion.VS2010:
                    ProductInformation.ProductId = "ncrunch10";
                    break;
                case IDEVersion.VS2012:
                    ProductInformation.ProductId = "ncrunch12";
                    break;
                case IDEVersion.VS2013:
                    ProductInformation.ProductId = "ncrunch13";
                    break;
                case IDEVersion.VS2015:
                    ProductInformation.ProductId = "ncrunch15";
                    break;
                case IDEVersion.VS2017:
                    ProductInformation.ProductId = "ncrunch17";
                    break;
                case IDEVersion.VS2019:
                    ProductInformation.ProductId = "ncrunch19";
                    break;
                case IDEVersion.VS2022:
                    ProductInformation.ProductId = "ncrunch22";
                    break;
            }

            ServiceLocator.Instance.AddInstance<IPackageServiceProvider>( PackageServiceProvider );
            ServiceLocator.Instance.AddInstance<IVsPackageServiceProvider>( PackageServiceProvider );

            // Asked for through GetServiceLocal, so the request is logged via logLine and cached
            // if Logger is not ready yet.
            var dte2 = (EnvDTE80.DTE2) GetServiceLocal( typeof(SDTE) );
            ServiceLocator.Instance.AddInstance<IVsIntegrationDebugger>( new VsIntegrationDebugger( dte2 ) );

            ServiceInitialiser.InitialiseServiceLocator( PackageServiceProvider, true, IdeVersion );

            Logger.LogLine( LogVerbosity.Low, "Initialising Package Integration" );
            _packageIntegrator = ServiceLocator.Get<IPackageIntegrator>();
            _packageIntegrator.Initialise( PackageServiceProvider );

            // When a setting change event arrives, the hot key handlers are re-evaluated on the
            // foreground thread; the DisableGlobalHotKey setting's Id is passed with the
            // subscription.
            EventRouter.SubscribeTo<SettingValueChangedEvent>( e => globalHotKeyEnableChanged(),
                EventSubscriptionThread.ForegroundThread,
                ServiceLocator.Get<ClientSettings>().DisableGlobalHotKey.Id );

            // Without a main window, no window handlers and no activation hooks are set up.
            if ( Application.Current.MainWindow != null )
            {
                foreach ( Window w in Application.Current.Windows )
                    addWpfEventHandlers( w );

                // Activation changes are the only point where windows opened after startup are
                // picked up and closed ones are dropped.
                Application.Current.MainWindow.Deactivated += ( sender, args ) => resyncKeyBindingHandlers();
                Application.Current.MainWindow.Activated += ( sender, args ) => resyncKeyBindingHandlers();
            }

            Logger.LogLine( LogVerbosity.Low, "Package initialisation is complete.  Running under " + IdeVersion );
            var timeTaken = (DateTime.Now - _startTime);
            Logger.LogLine( LogVerbosity.Low, "NCrunch Package Initialisation time is " + TimeSpanExtensions.FormatToString(timeTaken) + " started at " + _startTime.ToString( "HH:mm:ss.FFFF" ) );
        }

        // The Alt+U handler stays attached only while the global hot key is not disabled and the
        // package is not a top-level menu item; otherwise it is removed from every tracked window.
        private void globalHotKeyEnableChanged()
        {
            var enableInternalHandlers = !ServiceLocator.Get<IVsWpfUIIntegrator>().IsNCrunchATopLevelMenuItem();
            var disableGlobalHotKey = ServiceLocator.Get<ClientSettings>().DisableGlobalHotKey.Get();
            _windowsWithAssignedHandlers.Do( window =>
            {
                if ( disableGlobalHotKey || !enableInternalHandlers )
                    window.PreviewKeyDown -= windowOnKeyDown;
                else
                    window.PreviewKeyDown += windowOnKeyDown;
            } );
        }

        private IVsWindowFrameWrapper CreateHotSpotsWindow()
        {
            return getWindow( typeof(HotSpotsToolWindowPane) );
        }

        // Returns true if the action ran without throwing. On failure it logs through
        // IErrorHandler when one is registered, or through logLine (which may cache the message),
        // and returns false instead of rethrowing.
        public static bool DoWithErrorHandling( Action action )
        {
            try
            {
                action.Invoke();
                return true;
            }
            catch ( Exception e )
            {
                if ( ServiceLocator.Instance.Contains<IErrorHandler>() )
                    ServiceLocator.Get<IErrorHandler>().LogException( e, ErrorCategory.Misc );
                else
                    logLine( "An exception was thrown: " + e.Message + ", StackTrace\r\n" +
                             e.StackTrace.PrefixLinesWithTabs() );
                return false;
            }
        }

        // Adds the window to the tracked list every time it is called; resyncKeyBindingHandlers
        // calls it only for windows not already in the list.
        private void addWpfEventHandlers( Window window )
        {
            _windowsWithAssignedHandlers.Add( window );
            var disableGlobalHotKey = ServiceLocator.Get<ClientSettings>().DisableGlobalHotKey.Get();
            var enableInternalHandlers = !ServiceLocator.Get<IVsWpfUIIntegrator>().IsNCrunchATopLevelMenuItem();
            if ( !disableGlobalHotKey && enableInternalHandlers )
                window.PreviewKeyDown += windowOnKeyDown;

            // The DPI handler is attached whatever the hot key settings are, because scaling
            // changes matter regardless of the key binding.
            window.DpiChanged += (sender, args) =>
            {
                DoWithErrorHandling( () =>
                {
                    var windowSender = (Window)sender;

                    // The first DPI change for a window always publishes. After that, a change
                    // from 1.0 to 1.5 publishes and records 1.5, while a later event that still
                    // reports 1.5 publishes nothing.
                    if ( !_windowScalingFactors.ContainsKey( windowSender ) )
                    {
                        _windowScalingFactors.Add( windowSender, args.NewDpi.DpiScaleX );
                        EventRouter.Publish( new UiScalingChangedEvent() );
                    }
                    else
                    {
                        if ( _windowScalingFactors[ windowSender ] != args.NewDpi.DpiScaleX )
                        {
                            _windowScalingFactors[ windowSender ] = args.NewDpi.DpiScaleX;
                            EventRouter.Publish( new UiScalingChangedEvent() );
                        }
                    }
                } );
            };
        }

        // Adds handlers to windows that have appeared since the last resync, then stops tracking
        // windows that are no longer in Application.Current.Windows.
        private void resyncKeyBindingHandlers()
        {
            DoWithErrorHandling( () =>
            {
                var currentWindowsWithAssignedHandlers = new List<Window>();
                foreach ( Window w in Application.Current.Windows )
                {
                    currentWindowsWithAssignedHandlers.Add( w );
                    if ( !_windowsWithAssignedHandlers.Contains( w ) )
                        addWpfEventHandlers( w );
                }

                // ToArray takes a snapshot first, because removing from the list while Where is
                // still enumerating it would throw.
                _windowsWithAssignedHandlers.Where( w => !currentWindowsWithAssignedHandlers.Contains( w ) ).ToArray()
                    .Do( w => _windowsWithAssignedHandlers.Remove( w ) );
            } );
        }

        // Opens the package pop-up menu for Alt+U and marks the key handled so the window does not
        // process it further.
        private void windowOnKeyDown( object sender, KeyEventArgs e )
        {
            DoWithErrorHandling( () =>
            {
                // Alt must be held and Control, Windows and Shift must not be, so Alt+Shift+U is
                // ignored; the U key is read from the current keyboard state, not from e.Key.
                if ( modifierPressed( e.KeyboardDevice.Modifiers, ModifierKeys.Alt ) &&
                     !modifierPressed( e.KeyboardDevice.Modifiers, ModifierKeys.Control ) &&
                     !modifierPressed( e.KeyboardDevice.Modifiers, ModifierKeys.Windows ) &&
                     !modifierPressed( e.KeyboardDevice.Modifiers, ModifierKeys.Shift ) &&
                     Keyboard.IsKeyDown( Key.U ) )
                {
                    e.Handled = true;
                    _addInMenu.ShowPopUp();
                }
            } );
        }

        // A bit-mask test that is true when every bit of modifierKey is set. For example,
        // Alt|Shift with Alt gives (Alt|Shift)&Alt == Alt, which is true.
        private static bool modifierPressed( ModifierKeys keyboardDeviceModifiers, ModifierKeys modifierKey )
        {
            return ( keyboardDeviceModifiers & modifierKey ) == modifierKey;
        }

        // Messages are timestamped in the sortable "s" format when cached, so replayed lines show
        // when they were first raised.
        private static void logLine( string message )
        {
            if ( Logger.IsInitialised )
                Logger.LogLine( LogVerbosity.Low, message );
            else
                _cachedLogMessages.Add( string.Format( "Cached Initialisation message at {0:s}, message: {1}",
                    DateTime.Now, message ) );
        }

        // Stops the package integrator before the base package is disposed.
        protected override void Dispose( bool disposing )
        {
            _packageIntegrator.Terminate();
            base.Dispose( disposing );
        }

        // Looks the service up through the static global provider rather than this package's own
        // service container.
        public object GetServiceGlobal( Type serviceType )
        {
            return GetGlobalService( serviceType );
        }

        // Logs each request via logLine before resolving it through the package's own GetService.
        public object GetServiceLocal( Type serviceType )
        {
            logLine( string.Format( "GetServiceLocal for {0}", serviceType ) );
            return GetService( serviceType );
        }

        public IVsWindowFrameWrapper CreateResultsToolWindow()
        {
            return getWindow( typeof(TestsToolWindowPane) );
        }

        // FindToolWindow is called with instance 0 and create set to true, so the pane is created
        // on first use. Any exception, including one from a null pane, is logged and turned into a
        // null return.
        private IVsWindowFrameWrapper getWindow(Type toolWindowType)
        {
            IVsWindowFrameWrapper wrapper = null;
            if ( !DoWithErrorHandling(
                    () =>
                    {
                        logLine( string.Format( "getWindow for {0}", toolWindowType ) );
                        wrapper =
                            new VsWindowFrameWrapper(
                                (IVsWindowFrame) FindToolWindow( toolWindowType, 0, true ).Frame );
                    } ) )
                return null;

            return wrapper;
        }

        public IVsWindowFrameWrapper CreateMetricsToolWindow()
        {
            return getWindow( typeof(MetricsToolWindowPane) );
        }

        public IVsWindowFrameWrapper CreateProcessingQueueToolWindow()
        {
            return getWindow( typeof(ProcessingQueueToolWindowPane) );
        }

        public IVsWindowFrameWrapper CreateStorageInspectorWindow()
        {
            return getWindow( typeof(RdiStorageInspectorWindowPane) );
        }

        public IVsWindowFrameWrapper CreateComponentConfigToolWindow()
        {
            return getWindow( typeof(ComponentConfigToolWindowPane) );
        }

        public IVsWindowFrameWrapper CreateStatusIndicatorToolWindow()
        {
            return getWindow( typeof(StatusIndicatorToolWindowPane) );
        }

        public IVsWindowFrameWrapper CreateGridManagementToolWindow()
        {
            return getWindow( typeof(GridManagementToolWindowPane) );
        }

        // Resolves the editor adapter service from the component model on first use, then converts
        // the legacy text view into its WPF view; it returns null if any step throws.
        public object GetWpfTextView( IVsTextView textView )
        {
            object fetchedView = null;
            if ( !DoWithErrorHandling(
                    () =>
                    {
                        if ( EditorAdapter == null )
                            EditorAdapter =
                                ( (IComponentModel) GetGlobalService( typeof(SComponentModel) ) )
                                .GetService<IVsEditorAdaptersFactoryService>();

                        fetchedView = EditorAdapter.GetWpfTextView( textView );
                    } ) )
                return null;

            return fetchedView;
        }

        // Asks the component model for the outlining manager service on every call; it returns
        // null if the lookup or the conversion throws.
        public object GetOutliningManager( IWpfTextView textView )
        {
            object outliningManager = null;
            if ( !DoWithErrorHandling(
                    () =>
                    {
                        var componentModel = (IComponentModel) GetGlobalService( typeof(SComponentModel) );
                        outliningManager = componentModel.GetService<IOutliningManagerService>().GetOutliningManager( textView );
                    } ) )
                return null;

            return outliningManager;
        }

        #region IVsInstalledProduct Members

        public int IdBmpSplash( out uint pIdBmp )
        {
            pIdBmp = 100; //ID in our resource file
            return VSConstants.S_OK;
        }

        public int OfficialName( out string pbstrName )
        {
            pbstrName = "NCrunch";
            return VSConstants.S_OK;
        }

        public int ProductID( out string pbstrPID )
        {
            // Reports an empty product ID with success.
            pbstrPID = string.Empty;
            return VSConstants.S_OK;
        }

        public int ProductDetails( out string pbstrProductDetails )
        {
            pbstrProductDetails = "Continuous Testing Tool for .NET\nCopyright © 2010-2026 Sollavia Software Ltd";
            return VSConstants.S_OK;
        }

        public int IdIcoLogoForAboutbox( out uint pIdIco )
        {
            pIdIco = 100; //ID in our resource file
            return VSConstants.S_OK;
        }

        #endregion

        public DotNetClassicFrameworkVersion GetDefaultFrameworkVersion()
        {
            return DotNetClassicFrameworkVersion.None;
        }

        public IDEVersion IdeVersion { get; set; }

        // Drops the "VS" prefix from the enum name, so VS2022 becomes "2022".
        public string VisualStudioVersionString => IdeVersion.ToString().Replace("VS", "");

        public bool IsSolutionBuilding
        {
            get
            {
                try
                {
                    // Any exception from the shell query is treated as "not building".
                    return VsShellUtilities.IsSolutionBuilding( PackageServiceProvider );
                }
                catch
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Supplies the IDE version and the WPF and project services to ServiceLocator for the
    /// package's startup path.
    /// </summary>
    public class ServiceInitialiser
    {
        public static void InitialiseServiceLocator( IVsPackageServiceProvider packageServiceProvider,
            bool isRuntimeEnvironment, IDEVersion? vsVersion )
        {
            // The CPS project integrator is registered only when running inside the IDE, before
            // the WPF service initialisation runs.
            if ( isRuntimeEnvironment )
                ServiceLocator.Instance.AddInstance<IMSBuildProjectDataProxy>(
                    new CpsProjectIntegrator( packageServiceProvider ) );

            nCrunch.VSAddIn.WpfUI.WpfServiceInitialiser.InitialiseServiceLocator( isRuntimeEnvironment, vsVersion ) ;
        }

        public static IDEVersion GetVisualStudioVersion()
        {
            // Fixed for this integration assembly, whatever IDE instance is hosting it.
            return IDEVersion.VS2022;
        }
    }

    /// <summary>
    /// Converts window DPI into scaling factors relative to the 96 DPI baseline and runs layout
    /// work inside a per-control DPI scope.
    /// </summary>
    public class UIScaling : IUIScaling
    {
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const int MDT_EFFECTIVE_DPI = 0;
        private const int GA_ROOT = 2;

        [DllImport( "user32.dll" )]
        private static extern nint MonitorFromWindow( nint hwnd, uint flags );

        [DllImport( "Shcore.dll" )]
        private static extern int GetDpiForMonitor( nint hmonitor, int dpiType, out uint dpiX, out uint dpiY );

        [DllImport( "user32.dll" )]
        private static extern nint GetAncestor( nint hwnd, int gaFlags );

        [DllImport( "user32.dll" )]
        private static extern uint GetDpiForWindow( nint hWnd );

        /// <summary>
        /// Does nothing if the control has no handle yet. Otherwise it queues the action on the
        /// control's thread and returns at once. The action runs inside a DPI scope for the
        /// control's handle, with layout suspended, and ResumeLayout(true) runs even if the action
        /// throws.
        /// </summary>
        public void SuppressHostSizeTranslation(Control control, Action action)
        {
            if ( !control.IsHandleCreated )
                return;

            control.BeginInvoke( new Action( () =>
            {
                using ( Microsoft.VisualStudio.Utilities.DpiAwareness.EnterDpiScope( control.Handle ) )
                {
                    control.SuspendLayout();
                    try
                    {
                        action.Invoke();
                    }
                    finally
                    {
                        control.ResumeLayout( true );
                    }
                }
            } ) );
        }

        /// <summary>
        /// The effective DPI divided by 96; for example, 144 DPI gives 1.5, and a control without a
        /// handle gives 96 / 96 = 1.0.
        /// </summary>
        public double GetScalingFactor( Control control )
        {
            return GetEffectiveDpiFor( control ) / 96.0;
        }

        public double GetScalingFactor( Form form )
        {
            return GetScalingFactor( (Control) form );
        }

        /// <summary>
        /// Uses the horizontal effective DPI of the monitor nearest to the window; for example, 120
        /// DPI gives 1.25. Any exception inside returns 1.0 before the outer wrapper sees it.
        /// </summary>
        public double GetScalingFactor( nint hwnd )
        {
            return DoWithErrorHandling( () =>
            {
                try
                {
                    var monitor = MonitorFromWindow( hwnd, MONITOR_DEFAULTTONEAREST );
                    // This returns the unscaled ratio 1.0, in the same form as the success path,
                    // which returns a ratio such as 1.5 for 144 DPI.
                    if ( monitor == IntPtr.Zero )
                        return 1.0;

                    GetDpiForMonitor( monitor, MDT_EFFECTIVE_DPI, out var dpiX, out var dpiY );

                    return dpiX / 96.0;
                }
                catch
                {
                    return 1.0;
                }
            } );
        }

        /// <summary>
        /// Returns 96 for a control that has no handle. Otherwise it reads the DPI of the control's
        /// top-level ancestor, or of the control itself when no root is found.
        /// </summary>
        public static int GetEffectiveDpiFor( Control control )
        {
            if ( !control.IsHandleCreated )
                return 96;

            var rootWindow = GetAncestor( control.Handle, GA_ROOT );
            if ( rootWindow == IntPtr.Zero )
                rootWindow = control.Handle;
            var result = GetDpiForWindow( rootWindow );
            return (int)result;
        }

        /// <summary>
        /// The raw system DPI, not divided by 96.
        /// </summary>
        public double GetSystemDPI()
        {
            return Microsoft.VisualStudio.Utilities.DpiAwareness.SystemDpiX;
        }

        /// <summary>
        /// For example, a system DPI of 192 gives 2.0.
        /// </summary>
        public double GetSystemScale()
        {
            return DoWithErrorHandling( () => Microsoft.VisualStudio.Utilities.DpiAwareness.SystemDpiX / 96.0 );
        }

        /// <summary>
        /// Unlike the package's DoWithErrorHandling, this one rethrows when no IErrorHandler is
        /// registered; when one is registered it logs the exception and returns the neutral scale
        /// 1.0.
        /// </summary>
        public static double DoWithErrorHandling( Func<double> action )
        {
            try
            {
                return action.Invoke();
            }
            catch ( Exception e )
            {
                if ( ServiceLocator.Instance.Contains<IErrorHandler>() )
                    ServiceLocator.Get<IErrorHandler>().LogException( e, ErrorCategory.Misc );
                else
                    throw;
                return 1.0;
            }
        }
    }
}
