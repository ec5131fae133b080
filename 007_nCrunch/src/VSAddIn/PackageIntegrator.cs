/*
 * Connects the package to the Visual Studio shell. Initialise registers the colour coordinator and
 * editor window manager, hooks the editor manager to running-document events and this object to
 * shell property changes, then sets the IDE descriptor. Later shell callbacks run the one-time
 * automation integration and publish window resize/move events. Terminate publishes the disable
 * and shutdown events and waits for the core dispatcher to drain. Initialise must run before every
 * other member, because it sets _serviceProvider and _shellService.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn
{
    public class PackageIntegrator : IPackageIntegrator, IVsShellPropertyEvents
    {
        /// <summary>
        /// Created in Initialise, registered as IVsEditorWindowManager and passed to the running
        /// document table as the event sink.
        /// </summary>
        private EditorWindowManager _editorWindowManager;
        private IVsPackageServiceProvider _serviceProvider;
        private IVsShell _shellService;

        /// <summary>
        /// Written by the EventRouter subscriptions and read in Terminate; volatile keeps a write
        /// made on one thread visible to a read on another.
        /// </summary>
        private volatile bool _systemEnabled;
        /// <summary>
        /// Set once menu options are registered, so repeated OnStartupCompleted calls register them
        /// only once.
        /// </summary>
        private bool _menuItemsRegistered;
        /// <summary>
        /// Set once automation is handed to IAutomationIntegrator, so later shell callbacks skip
        /// it.
        /// </summary>
        private bool _integrationComplete;
        /// <summary>
        /// Set only after a successful read of the shell property, so failed reads are retried on
        /// later calls.
        /// </summary>
        private bool _previewStateIdentified;

        /// <summary>
        /// Shell property id queried by identifyPreviewState.
        /// </summary>
        private const int _isPrereleaseShellProperty = -9082;

        public void Initialise(IVsPackageServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            ServiceLocator.Instance.AddInstance(new ColorCoordinator(serviceProvider.IdeVersion));

            _editorWindowManager = new EditorWindowManager();

            ServiceLocator.Instance.AddInstance<IVsEditorWindowManager>(_editorWindowManager);           
            
            // Must follow the creation of _editorWindowManager, which this passes to
            // AdviseRunningDocTableEvents.
            registerUIManagerForNotifications();

            _shellService = (IVsShell)_serviceProvider.GetServiceLocal(typeof(SVsShell));
            uint cookie;
            _shellService.AdviseShellPropertyChanges(this, out cookie);

            // Sets a descriptor with the prerelease flag false first, so IdeDescriptor is set even
            // if the shell query below fails.
            _serviceProvider.IdeDescriptor = new IDEDescriptor(_serviceProvider.IdeVersion, false);
            identifyPreviewState();

            // These two subscriptions keep _systemEnabled in step with the system state that
            // Terminate checks.
            EventRouter.SubscribeTo(delegate(SystemEnabledEvent e) { _systemEnabled = true; } );
            EventRouter.SubscribeTo(delegate(SystemDisabledEvent e) { _systemEnabled = false; } );
        }

        public void Terminate()
        {
            QueuedActionHandler.UIIsGone = true;

            // SystemDisabledEvent is published only while the system is enabled, so subscribers
            // get at most one disable per enable.
            if (_systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));

            EventRouter.Publish(new ShuttingDownEvent());
            // Blocks so handlers queued for the shutdown events finish before Terminate returns.
            ServiceLocator.Get<ICoreMessageDispatcher>().BlockUntilQueueIsEmpty();
        }

        public void OnStartupCompleted()
        {
            if (!_menuItemsRegistered)
            {
                var mainMenu = ServiceLocator.Get<IMainMenu>();
                Logger.LogLine(LogVerbosity.Informational, "Registering menu options");
                mainMenu.RegisterMenuOptions();
                _menuItemsRegistered = true;
            }

            Logger.LogLine(LogVerbosity.Informational, "Hooking up WPF integration");
            // Unlike the menu registration, this step runs on every call.
            ServiceLocator.Get<IVsWpfUIIntegrator>().EnsureWpfIntegrationIsHookedUp();
        }

        private void registerUIManagerForNotifications()
        {
            object serviceObject = _serviceProvider.GetServiceGlobal(typeof(SVsRunningDocumentTable));

            // If the running document table is unavailable, nothing is advised and the editor
            // window manager receives no document events.
            if (serviceObject is IVsRunningDocumentTable)
            {
                uint cookie;
                ((IVsRunningDocumentTable)serviceObject).AdviseRunningDocTableEvents(_editorWindowManager, out cookie);
            }
        }

        /// <summary>
        /// Called from Initialise and again from IntegrateWithVSAutomation. Example: the shell
        /// returns an HRESULT of 0 and true, so the descriptor is rebuilt as prerelease and later
        /// calls return at once. A negative HRESULT, a non-bool result or an exception leaves the
        /// false descriptor in place and logs the unknown state, and the next call retries.
        /// </summary>
        private void identifyPreviewState()
        {
            if (_previewStateIdentified)
                return;

            try
            {
                object result;
                // An HRESULT of zero or above means the property read succeeded.
                if (_shellService.GetProperty(_isPrereleaseShellProperty, out result) >= 0)
                {
                    if (result is bool)
                    {
                        bool isPrereleaseIDE = (bool)result;
                        _serviceProvider.IdeDescriptor = new IDEDescriptor(_serviceProvider.IdeVersion, isPrereleaseIDE);

                        _previewStateIdentified = true;

                        Logger.LogLine(LogVerbosity.Informational, "Hosting IDE: " + _serviceProvider.IdeDescriptor);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogLine(LogVerbosity.Informational, "Unable to identify VS preview state: " + e.Message);
            }

            Logger.LogLine(LogVerbosity.Informational, "VS preview state is unknown; using release SDK policy");
        }

        /// <summary>
        /// Re-checks preview state before fetching DTE2, so a read that failed during Initialise
        /// gets another try.
        /// </summary>
        public void IntegrateWithVSAutomation() 
        {
            if (!_integrationComplete)
            {
                identifyPreviewState();

                var automationObject = (EnvDTE80.DTE2)_serviceProvider.GetServiceLocal(typeof(SDTE));
                ServiceLocator.Get<IAutomationIntegrator>().Initialise(automationObject);
                _integrationComplete = true;
            }
        }

        /// <summary>
        /// Always returns 0 to the shell. Exceptions are logged through DoWithErrorHandling instead
        /// of escaping into the caller.
        /// </summary>
        public int OnShellPropertyChange(int propid, object var) 
        {
            DoWithErrorHandling(() =>
            {
                if (DTEHasBeenLoaded(propid, var))
                    IntegrateWithVSAutomation();

                if (propid == -9033 || propid == -9034)
                    EventRouter.Publish(new MainWindowResizeMoveEvent());
            });

            return (0);
        }

        /// <summary>
        /// Example: propid -9014 with var false gives true, and var true gives false. For any other
        /// propid, &amp;&amp; short-circuits, so var is never cast.
        /// </summary>
        private static bool DTEHasBeenLoaded(int propid, object var)
        {
            const int VSSPROPID_Zombie = -9014;
            return VSSPROPID_Zombie == propid && !((bool)var);
        }

        /// <summary>
        /// Swallows every exception. It uses IErrorHandler once one is registered and falls back to
        /// Logger otherwise, so it also works before VsServiceInitialiser registers the handler.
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
                    Logger.LogLine(LogVerbosity.Informational, string.Format("Exception was thrown {0}", e));
            }
        }
    }
}
