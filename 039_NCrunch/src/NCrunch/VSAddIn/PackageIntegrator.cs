/*
 * Wires the package into the Visual Studio shell. Initialise registers a ColorCoordinator and the
 * editor window manager in the service locator, subscribes that manager to running document table
 * events, listens for shell property changes and tracks the enabled state through
 * background-thread events. Initialise must run first, because IntegrateWithVSAutomation reads
 * serviceProvider to fetch the DTE and pass it, only once, to the automation integrator. Terminate
 * marks the UI as gone, publishes the disable and shutdown events, and then blocks until the core
 * message queue is empty.
 */
using System;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.DataHarvesting;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn
{
    public class PackageIntegrator : IPackageIntegrator, IVsShellPropertyEvents
    {
        private EditorWindowManager editorWindowManager;
        private IVsPackageServiceProvider serviceProvider;
        private IVsShell vsShell;
        /// <summary>
        /// Volatile because background-thread event handlers write it and Terminate reads it on the
        /// caller's thread.
        /// </summary>
        private volatile bool systemEnabled;
        private bool initialisationCalled;
        private bool packageIntegrationRequested;

        public void Initialise(IVsPackageServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            ServiceLocator.Instance.AddInstance<ColorCoordinator>(new ColorCoordinator(serviceProvider.VisualStudioVersion));

            editorWindowManager = new EditorWindowManager();
            ServiceLocator.Instance.AddInstance<IVsEditorWindowManager>(editorWindowManager);

            HookEditorWindowManager();
            vsShell = (IVsShell)this.serviceProvider.GetServiceLocal(typeof(SVsShell));
            vsShell.AdviseShellPropertyChanges(this, out _);

            EventRouter.SubscribeTo<SystemEnabledEvent>(OnSystemEnabled, EventSubscriptionThread.BackgroundThread);
            EventRouter.SubscribeTo<SystemDisabledEvent>(OnSystemDisabled, EventSubscriptionThread.BackgroundThread);
        }

        public void Terminate()
        {
            QueuedActionHandler.UIIsGone = true;

            // The disable event is published before the shutdown event, and the wait afterwards
            // lets queued core messages finish before Terminate returns.
            if (systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));

            EventRouter.Publish(new ShuttingDownEvent());

            ServiceLocator.Get<ICoreMessageDispatcher>().BlockUntilQueueIsEmpty();
        }

        public void OnStartupCompleted()
        {
            // Menu options are registered on the first call only, while WPF integration is ensured
            // on every call.
            if (!initialisationCalled)
            {
                Logger.LogLine(LogVerbosity.Debug, "Registering uninitialised window handler");
                ServiceLocator.Get<IMainMenu>().RegisterMenuOptions();
                initialisationCalled = true;
            }

            Logger.LogLine(LogVerbosity.Debug, "Package Startup Complete");
            ServiceLocator.Get<IVsWpfUIIntegrator>().EnsureWpfIntegrationIsHookedUp();
        }

        private void HookEditorWindowManager()
        {
            // A missing service, or one of another type, skips the hookup without any error.
            if (!(serviceProvider.GetServiceGlobal(typeof(SVsRunningDocumentTable)) is IVsRunningDocumentTable documentTable))
                return;

            documentTable.AdviseRunningDocTableEvents(editorWindowManager, out _);
        }

        public void IntegrateWithVSAutomation()
        {
            // Repeated calls are ignored; the flag is set only after the integrator's Initialise
            // returns without throwing.
            if (packageIntegrationRequested)
                return;

            var automationIntegrator = (DTE2)serviceProvider.GetServiceLocal(typeof(SDTE));
            ServiceLocator.Get<IAutomationIntegrator>().Initialise(automationIntegrator);

            packageIntegrationRequested = true;
        }

        public int OnShellPropertyChange(int propid, object var)
        {
            DoWithErrorHandling(() =>
            {
                if (IsShellLoaded(propid, var))
                {
                    DataHarvester.Initialise();
                }
            });
            // Always returns zero, because exceptions are caught by DoWithErrorHandling.
            return 0;
        }

        private static bool IsShellLoaded(int propid, object var)
        {
            const int packageIsLoadedHandle = -9014;

            if (propid != packageIsLoadedHandle)
                return false;

            // True only for the matching property id with a value of false; a value that is not a
            // bool makes the cast throw, which the caller's error handling catches.
            return ((bool)var == false);
        }

        public static void DoWithErrorHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Falls back to the logger when no IErrorHandler has been registered yet.
                if (ServiceLocator.Instance.Contains<IErrorHandler>())
                    ServiceLocator.Get<IErrorHandler>().LogException(ex);
                else
                    Logger.LogLine(LogVerbosity.Debug, "Package Startup Error: {0}", ex);
            }
        }

        private void OnSystemEnabled(SystemEnabledEvent systemEnabledEvent)
        {
            systemEnabled = true;
        }

        private void OnSystemDisabled(SystemDisabledEvent systemDisabledEvent)
        {
            systemEnabled = false;
        }
    }
}
