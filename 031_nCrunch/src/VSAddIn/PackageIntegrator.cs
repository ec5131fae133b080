/*
 * Connects the package to the Visual Studio shell. Initialise registers the color coordinator and
 * the editor window manager, subscribes to running document table events and shell property
 * events, and sets the IDE descriptor. When the shell leaves its zombie state,
 * OnShellPropertyChange calls IntegrateWithVSAutomation, which checks the preview state again and
 * hands DTE to the automation integrator once. Terminate marks the UI as gone, disables the system
 * if it is enabled, announces shutdown, and waits for the core message queue to drain.
 */
using System;
using EnvDTE80;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn
{
    public class PackageIntegrator : IPackageIntegrator, IVsShellPropertyEvents
    {
        private EditorWindowManager _editorWindowManager;
        private IVsPackageServiceProvider _serviceProvider;
        private IVsShell _shellService;
        /// <summary>
        /// Written by handlers on the OutboundComms subscription thread and read in Terminate;
        /// volatile makes each read see the latest write.
        /// </summary>
        private volatile bool _systemEnabled;
        private bool _menuItemsRegistered;
        private bool _integrationComplete;
        /// <summary>
        /// Set only after the shell returns a bool for the property, so a failed read is retried on
        /// the next identifyPreviewState call.
        /// </summary>
        private bool _previewStateIdentified;

        private const int _isPrereleaseShellProperty = -9082;

        public void Initialise(IVsPackageServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            ServiceLocator.Instance.AddInstance(new ColorCoordinator(serviceProvider.IdeVersion));

            _editorWindowManager = new EditorWindowManager();
            ServiceLocator.Instance.AddInstance<IVsEditorWindowManager>(_editorWindowManager);
            registerUIManagerForNotifications();

            _shellService = (IVsShell) _serviceProvider.GetServiceLocal(typeof (SVsShell));
            uint eventCookie;
            _shellService.AdviseShellPropertyChanges(this, out eventCookie);

            // Start with a release descriptor; the preview state is identified below or later
            _serviceProvider.IdeDescriptor = new IDEDescriptor(_serviceProvider.IdeVersion, false);
            identifyPreviewState();

            EventRouter.SubscribeTo<SystemEnabledEvent>(e => { _systemEnabled = true; }, EventSubscriptionThread.OutboundComms);
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => { _systemEnabled = false; }, EventSubscriptionThread.OutboundComms);
        }

        /// <summary>
        /// The final wait returns only once the core message dispatcher's queue is empty, after
        /// SystemDisabledEvent (when enabled) and ShuttingDownEvent have been published.
        /// </summary>
        public void Terminate()
        {
            QueuedActionHandler.UIIsGone = true;

            if (_systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));

            EventRouter.Publish(new ShuttingDownEvent());

            ServiceLocator.Get<ICoreMessageDispatcher>().BlockUntilQueueIsEmpty();
        }

        /// <summary>
        /// Menu options are registered at most once per instance, while the WPF integration call is
        /// made every time this runs.
        /// </summary>
        public void OnStartupCompleted()
        {
            if (!_menuItemsRegistered)
            {
                var mainMenu = ServiceLocator.Get<IMainMenu>();
                Logger.LogLine(LogVerbosity.High, "Registering menu options");
                mainMenu.RegisterMenuOptions();
                _menuItemsRegistered = true;
            }
            
            Logger.LogLine(LogVerbosity.High, "Hooking up WPF integration");
            ServiceLocator.Get<IVsWpfUIIntegrator>().EnsureWpfIntegrationIsHookedUp();
        }
        
        private void registerUIManagerForNotifications()
        {
            // The editor window manager is subscribed to running document table events only when
            // the global service is available as IVsRunningDocumentTable.
            if (_serviceProvider.GetServiceGlobal(typeof (SVsRunningDocumentTable)) is IVsRunningDocumentTable runningDocumentTable)
            {
                uint eventCookie;
                runningDocumentTable.AdviseRunningDocTableEvents(_editorWindowManager, out eventCookie);
            }
        }

        private void identifyPreviewState()
        {
            if (_previewStateIdentified)
                return;

            try
            {
                // A non-negative HRESULT and a bool value are both required; anything else,
                // including an exception, leaves the release descriptor in place.
                if (_shellService.GetProperty(_isPrereleaseShellProperty, out var previewFlag) >= 0 && previewFlag is bool)
                {
                    var previewState = (bool) previewFlag;
                    _serviceProvider.IdeDescriptor = new IDEDescriptor(_serviceProvider.IdeVersion, previewState);
                    _previewStateIdentified = true;
                    Logger.LogLine(LogVerbosity.High, "Hosting IDE: " + _serviceProvider.IdeDescriptor);
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogLine(LogVerbosity.High, "Unable to identify VS preview state: "+e.Message);
            }

            Logger.LogLine(LogVerbosity.High, "VS preview state is unknown; using release SDK policy");
        }

        /// <summary>
        /// Runs once; after a successful integration, repeat calls return at once. The preview
        /// state is checked again here in case the read during Initialise did not succeed.
        /// </summary>
        public void IntegrateWithVSAutomation()
        {
            if (_integrationComplete)
                return;

            identifyPreviewState();

            var vsDTE = (DTE2) _serviceProvider.GetServiceLocal(typeof (SDTE));
            ServiceLocator.Get<IAutomationIntegrator>().Initialise(vsDTE);

            _integrationComplete = true;
        }

        /// <summary>
        /// Always returns S_OK, because any exception is caught inside DoWithErrorHandling.
        /// </summary>
        public int OnShellPropertyChange(int propid, object var)
        {
            DoWithErrorHandling(() =>
                {
                    if (DTEHasBeenLoaded(propid, var))
                    {
                        IntegrateWithVSAutomation();
                    }

                    if (propid == -9033 || propid == -9034)
                    {
                        EventRouter.Publish(new MainWindowResizeMoveEvent());
                    }
                });

            return LocalVsConstants.S_OK;
        }

        /// <summary>
        /// True when the VSSPROPID_Zombie property changes to false; the value is cast to bool, so
        /// a non-bool value throws and is logged by the caller's DoWithErrorHandling.
        /// </summary>
        private static bool DTEHasBeenLoaded(int propid, object var)
        {
            return ((int) __VSSPROPID.VSSPROPID_Zombie) == propid && !((bool) var);
        }

        /// <summary>
        /// When no IErrorHandler is registered yet, the exception text goes to the logger instead.
        /// </summary>
        public static void DoWithErrorHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (ServiceLocator.Instance.Contains<IErrorHandler>())
                    ServiceLocator.Get<IErrorHandler>().LogException(e);
                else
                    Logger.LogLine(LogVerbosity.High, string.Format("Exception was thrown {0}", e));
            }
        }

    }
}
