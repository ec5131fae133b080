/*
 * Visual Studio package that sets up the extension. Initialize registers UI, menu, build
 * monitoring and debugger services in the ServiceLocator, picks a per-version product id, and runs
 * ServiceInitialiser. Only after that does it resolve the IPackageIntegrator and initialise it
 * with this package. Dispose terminates the integrator. The class also exposes the package's
 * services, tool windows, editor adapters and About box information through its provider
 * interfaces.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE80;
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
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.Menu;
using nCrunch.VSAddIn.UI;
using nCrunch.VSIntegration2015;
using EnvDTE;
using IServiceProvider = System.IServiceProvider;

namespace nCrunch.VSIntegration2010
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    /// </summary>
    [ProvideLoadKey("Standard", "1.0", "NCrunch", "Sollavia Software", 1)]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [DefaultRegistryRoot("Software\\Microsoft\\VisualStudio\\10.0")]
    [ProvideAutoLoad("ADFC4E64-0397-11D1-9F4E-00A0C911004F")]
    [InstalledProductRegistration(true, null, null, null)]
    [ProvideMenuResource(1000, 1)]
    [ProvideToolWindow(typeof(TestsToolWindowPane), Style = VsDockStyle.Tabbed, Window = "0CBD8C98-D4A2-4C00-A0B3-2390878C36F9")]
    [ProvideToolWindow(typeof(MetricsToolWindowPane), Style = VsDockStyle.Tabbed, Window = "0D0A94DD-2926-4025-9C6E-7852ADF0B3CB")]
    [ProvideToolWindow(typeof(ProcessingQueueToolWindowPane), Style = VsDockStyle.Tabbed, Window = "8AABA089-222F-4B19-8BF6-80276D790DC6")]
    [ProvideToolWindow(typeof(ComponentConfigToolWindowPane), Style = VsDockStyle.Tabbed, Window = "901EAE60-BAFC-4290-9E6A-936B82B14FE1")]
    [ProvideToolWindow(typeof(StatusIndicatorToolWindowPane), Style = VsDockStyle.Tabbed, Window = "739CD8A9-A5A5-4856-B029-03EB2596F1C6")]
    [ProvideToolWindow(typeof(GridManagementToolWindowPane), Style = VsDockStyle.Tabbed, Window = "2AB5DFF5-3CD0-41A8-BAE8-5888B043919B")]
    [ProvideToolWindow(typeof(HotSpotsToolWindowPane), Style = VsDockStyle.Tabbed, Window = "2AB5DFF5-3CD0-41A8-BAE8-5888B043919B")]
    [ProvideToolWindow(typeof(RdiStorageInspectorWindowPane), Style = VsDockStyle.Tabbed, Window = "3bf95198-b2d9-43ca-8669-f94e264f4473")]
    [Guid("14d2cab3-ee7f-496e-bf5d-c67d2cbdd84d")]
    public class CrunchPackage : Package, IVsInstalledProduct, IVsPackageServiceProvider, IPackageServiceProvider
    {
        // A static field, so the adapter service resolved by GetWpfTextView is shared by every
        // instance and resolved only once.
        public static  IVsEditorAdaptersFactoryService EditorAdapter;

        private IPackageIntegrator _packageIntegrator;
        private AddInMenu _addInMenu;

        // Set in Initialize; IdeVersion and VisualStudioVersionString read it.
        private IDEVersion _vsVersion;

        private void InitialiseServiceLocator()
        {
            // Passes true for the runtime environment, which makes ServiceInitialiser also
            // register the MSBuild project data proxy.
            ServiceInitialiser.InitialiseServiceLocator(this, true, _vsVersion);
        }

        private IDEVersion GetVisualStudioVersion()
        {
            return ServiceInitialiser.GetVisualStudioVersion();
        }

        /////////////////////////////////////////////////////////////////////////////
        // Overridden Package Implementation

        #region Package Members

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", this.ToString()));

            // The base class is initialised before anything else, so the zombie check below sees
            // its result.
            base.Initialize();

            DateTime initialisationStarted = DateTime.Now;

            // A zombied package returns here, before any service is registered, so
            // _packageIntegrator stays null.
            if (Zombied)
                return;
            
            // ServiceInitialiser.GetVisualStudioVersion returns VS2015, so the switch below picks
            // that case.
            _vsVersion = GetVisualStudioVersion();

            new ZipFile();

            ServiceLocator.Instance.AddInstance<IUIScaling>(new UIScaling());

            _addInMenu = new AddInMenu();
            // These instances are added before InitialiseServiceLocator runs.
            ServiceLocator.Instance.AddInstance<IMenuCommandFactory>(new VsMenuCommandFactory());
            ServiceLocator.Instance.AddInstance<IVsMenu>(_addInMenu);
            ServiceLocator.Instance.AddInstance(new VsBuildMonitor(this));
            ServiceLocator.Instance.AddInstance(CommandsMenuStructure.ReadFromResource(Assembly.GetExecutingAssembly(), "Commands.vsct"));

            // A version outside these five cases leaves ProductInformation.ProductId unchanged.
            switch(_vsVersion)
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
            }

            ServiceLocator.Instance.AddInstance<IPackageServiceProvider>(this);
            ServiceLocator.Instance.AddInstance<IVsPackageServiceProvider>(this);
            // The DTE automation object is obtained through this package's local service provider.
            ServiceLocator.Instance.AddInstance<IVsIntegrationDebugger>(new VsIntegrationDebugger((DTE2)GetServiceLocal(typeof(SDTE))));
            
            InitialiseServiceLocator();

            Logger.LogLine(LogVerbosity.Detailed, "Initialising Package Integration");

            // The integrator is resolved only after InitialiseServiceLocator has run.
            _packageIntegrator = ServiceLocator.Get<IPackageIntegrator>();
            _packageIntegrator.Initialise(this);

            Logger.LogLine(LogVerbosity.Detailed, "Package initialisation is complete.  Running under " + _vsVersion.ToString());


            // The elapsed time is measured from the timestamp taken right after base.Initialize,
            // so a zombied early return logs nothing.
            TimeSpan initialisationTime = DateTime.Now - initialisationStarted;
            Logger.LogLine(LogVerbosity.Detailed, "NCrunch Package Initialisation time is " + initialisationTime.FormatToString() + " started at " + initialisationStarted.ToString("HH:mm:ss.FFFF"));
        }

        protected override void Dispose(bool disposing)
        {
            // The null-conditional call covers the case where Initialize returned early before the
            // integrator was resolved.
            _packageIntegrator?.Terminate();
            base.Dispose(disposing);
        }
        #endregion

        #region IVsPackageServiceProvider Members

        // Resolves from Visual Studio's global service provider rather than from this package's
        // sited provider.
        public object GetServiceGlobal(Type serviceType)
        {
            return GetGlobalService(serviceType);
        }

        public object GetServiceLocal(Type serviceType)
        {
            return GetService(serviceType);
        }

        public IVsWindowFrameWrapper CreateResultsToolWindow()
        {
            // FindToolWindow with id 0 and create set to true returns the single instance of the
            // pane, creating it on first use, and its frame is then wrapped. The other Create
            // methods follow the same pattern.
            return new VsWindowFrameWrapper((IVsWindowFrame)((TestsToolWindowPane)FindToolWindow(typeof(TestsToolWindowPane), 0, true)).Frame);
        }

        public IVsWindowFrameWrapper CreateMetricsToolWindow()
        {
            return new VsWindowFrameWrapper((IVsWindowFrame)((MetricsToolWindowPane)FindToolWindow(typeof(MetricsToolWindowPane), 0, true)).Frame);
        }

        public IVsWindowFrameWrapper CreateProcessingQueueToolWindow()
        {
            return new VsWindowFrameWrapper((IVsWindowFrame)((ProcessingQueueToolWindowPane)FindToolWindow(typeof(ProcessingQueueToolWindowPane), 0, true)).Frame);
        }

        public IVsWindowFrameWrapper CreateComponentConfigToolWindow()
        {
            return new VsWindowFrameWrapper((IVsWindowFrame)((ComponentConfigToolWindowPane)FindToolWindow(typeof(ComponentConfigToolWindowPane), 0, true)).Frame);
        }

        public IVsWindowFrameWrapper CreateStatusIndicatorToolWindow()
        {
            return new VsWindowFrameWrapper((IVsWindowFrame)((StatusIndicatorToolWindowPane)FindToolWindow(typeof(StatusIndicatorToolWindowPane), 0, true)).Frame);
        }

        public IVsWindowFrameWrapper CreateGridManagementToolWindow()
        {
            return new VsWindowFrameWrapper((IVsWindowFrame)((GridManagementToolWindowPane)FindToolWindow(typeof(GridManagementToolWindowPane), 0, true)).Frame);
        }
        
        public IVsWindowFrameWrapper CreateRdiStorageInspectorWindow()
        {
            return new VsWindowFrameWrapper((IVsWindowFrame)((RdiStorageInspectorWindowPane)FindToolWindow(typeof(RdiStorageInspectorWindowPane), 0, true)).Frame);
        }

        public object GetWpfTextView(IVsTextView textView)
        {
            // The adapter service is fetched from the component model on first use and cached in
            // the static field.
            if (EditorAdapter == null)
                EditorAdapter = ((IComponentModel)GetGlobalService(typeof(SComponentModel))).GetService<IVsEditorAdaptersFactoryService>();

            return EditorAdapter.GetWpfTextView(textView);
        }

        public object GetOutliningManager(IWpfTextView wpfTextView)
        {
            // The outlining manager service is looked up from the component model on every call;
            // nothing is cached.
            return ((IComponentModel)GetGlobalService(typeof(SComponentModel))).GetService<IOutliningManagerService>().GetOutliningManager(wpfTextView);
        }

        public IVsWindowFrameWrapper CreateHotSpotsWindow()
        {
            return new VsWindowFrameWrapper((IVsWindowFrame)((HotSpotsToolWindowPane)FindToolWindow(typeof(HotSpotsToolWindowPane), 0, true)).Frame);
        }

        #endregion

        #region IVsInstalledProduct Members

        public int IdBmpSplash(out uint pIdBmp)
        {
            // Returns a fixed resource id for the splash bitmap.
            pIdBmp = 100u;
            return VSConstants.S_OK;
        }

        public int OfficialName(out string pbstrName)
        {
            pbstrName = "NCrunch";
            return VSConstants.S_OK;
        }

        public int ProductID(out string pbstrPID)
        {
            // An empty product id is reported.
            pbstrPID = string.Empty;
            return VSConstants.S_OK;
        }

        public int ProductDetails(out string pbstrProductDetails)
        {
            pbstrProductDetails = "Continuous Testing Tool for .NET\nCopyright © 2010-2026 Sollavia Software Ltd";
            return VSConstants.S_OK;
        }

        public int IdIcoLogoForAboutbox(out uint pIdIco)
        {
            // Returns a fixed resource id for the About box icon.
            pIdIco = 100u;
            return VSConstants.S_OK;
        }

        #endregion
        #region IVsPackageServiceProvider Members

        public DotNetClassicFrameworkVersion GetDefaultFrameworkVersion()
        {
            // Always reports Auto as the default framework version.
            return DotNetClassicFrameworkVersion.Auto;
        }

        #endregion

        public IDEDescriptor IdeDescriptor { get; set; }
        
        public IDEVersion IdeVersion => _vsVersion;

        // The "VS" prefix is removed from the enum name, so VS2015 becomes "2015".
        public string VisualStudioVersionString => _vsVersion.ToString().Replace("VS", "");

        public bool IsSolutionBuilding
        {
            get
            {
                try
                {
                    // Any exception from the shell query is caught and reported as not building.
                    return VsShellUtilities.IsSolutionBuilding(this);
                }
                catch
                {
                    return false;
                }
            }
        }

        // This property and GetMenuCommandService resolve the same local service and cast it to
        // MenuCommandService.
        public IMenuCommandService MenuCommandService => (MenuCommandService)GetServiceLocal(typeof(IMenuCommandService));

        public MenuCommandService GetMenuCommandService()
        {
            return (MenuCommandService)GetServiceLocal(typeof(IMenuCommandService));
        }
    }
}
