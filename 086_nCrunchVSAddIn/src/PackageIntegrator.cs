/*
 * Hooks the package into the Visual Studio shell. It registers color and editor-window services,
 * listens for running-document and shell-property changes, and tracks the enabled state from
 * routed events. On shutdown it publishes a disable event and a shutdown event, then waits for the
 * core message queue to drain. Initialise must run first, because the other members use the
 * service provider and editor window manager it sets. Main menu registration and automation hookup
 * each run once per instance, guarded by flags.
 */
namespace nCrunch.VSAddIn
{
	using System;
	using Client;
	using Client.UI;
	using Common;
	using Common.EventPiping;
	using Common.Logging;
	using Core.Threading;
	using EnvDTE80;
	using Microsoft.VisualStudio.Shell;
	using Microsoft.VisualStudio.Shell.Interop;
	using UI;
	using UI.EnvironmentSpecific;
	using Core.Events;

	public class PackageIntegrator : IPackageIntegrator, IVsShellPropertyEvents
	{
		private EditorWindowManager editorWindowManager;
		private IVsPackageServiceProvider serviceProvider;
		private IVsShell vsShell;
		/// <summary>
		/// Written by the routed-event handlers and read by Terminate; volatile makes each write
		/// visible to other threads without a lock.
		/// </summary>
		private volatile bool systemEnabled = false;
		private bool mainMenuRegistered;
		private bool vsAutomationIntegrated;

		public void Initialise(IVsPackageServiceProvider serviceProvider)
		{
			this.serviceProvider = serviceProvider;
			ServiceLocator.Instance.AddInstance(new ColorCoordinator(serviceProvider.VisualStudioVersion));
			editorWindowManager = new EditorWindowManager();
			ServiceLocator.Instance.AddInstance<IVsEditorWindowManager>(editorWindowManager);
			// Must follow the creation of editorWindowManager, because that object is what gets
			// registered for running document table events.
			RegisterWindowManager();

			vsShell = (IVsShell) serviceProvider.GetServiceLocal(typeof (SVsShell));
			uint cookie;
			vsShell.AdviseShellPropertyChanges(this, out cookie);

			EventRouter.SubscribeTo<SystemEnabledEvent>(this.OnSystemEnabled);
			EventRouter.SubscribeTo<SystemDisabledEvent>(this.OnSystemDisabled);
		}

		public void Terminate()
		{
			// Raised first, so the shutdown work that follows already sees the flag set.
			QueuedActionHandler.UIIsGone = true;
			
			// A disable event goes out only while the system is enabled, and always before the
			// shutdown event.
			if (systemEnabled)
				EventRouter.Publish(new SystemDisabledEvent(false));

			EventRouter.Publish(new ShuttingDownEvent());
			ServiceLocator.Get<ICoreMessageDispatcher>().BlockUntilQueueIsEmpty();
		}

		public void OnStartupCompleted()
		{
			// Repeated startup notifications register the menu options only once, while the WPF
			// hookup below runs on every call.
			if (!mainMenuRegistered)
			{
				var mainMenu = ServiceLocator.Get<IMainMenu>();
				Logger.LogLine(LogVerbosity.Diagnostic, "Registering main menu options.");
				mainMenu.RegisterMenuOptions();
				mainMenuRegistered = true;
			}

			Logger.LogLine(LogVerbosity.Diagnostic, "nCrunch main menu ready and able to receive commands.");
			ServiceLocator.Get<IVsWpfUIIntegrator>().EnsureWpfIntegrationIsHookedUp();
		}

		private void RegisterWindowManager()
		{
			var rdt = serviceProvider.GetServiceGlobal(typeof (SVsRunningDocumentTable)) as IVsRunningDocumentTable;
			// When the running document table service is unavailable, registration is skipped
			// without any error.
			if (rdt != null)
			{
				uint cookie;
				rdt.AdviseRunningDocTableEvents(editorWindowManager, out cookie);
			}
		}

		public void IntegrateWithVSAutomation()
		{
			// Later calls return at once, so the automation integrator is initialised only once.
			if (vsAutomationIntegrated)
				return;
			
			var dte = (DTE2) serviceProvider.GetServiceLocal(typeof (SDTE));
			ServiceLocator.Get<IAutomationIntegrator>().Initialise(dte);
			vsAutomationIntegrated = true;
		}

		public int OnShellPropertyChange(int propid, object var)
		{
			DoWithErrorHandling(() =>
			{
				if (IsUIContextChange(propid, var))
					editorWindowManager.UpdateIsActive();
			});

			// Always reports S_OK, because exceptions are caught and logged inside.
			return VSConstants.S_OK;
		}

		private static bool IsUIContextChange(int propid, object var)
		{
			// True only when the zombie property changes to false; for example, VSSPROPID_Zombie
			// with var false returns true. A non-bool var makes the cast throw, and
			// DoWithErrorHandling catches and logs that.
			return propid == (int) __VSSPROPID.VSSPROPID_Zombie && !(bool) var;
		}

		public static void DoWithErrorHandling(Action action)
		{
			try
			{
				action.Invoke();
			}
			catch (Exception e)
			{
				// Before an error handler is registered, exceptions go to the diagnostic log; in
				// either case they are never rethrown.
				if (ServiceLocator.Instance.Contains<IErrorHandler>())
					ServiceLocator.Get<IErrorHandler>().LogException(e);
				else
					Logger.LogLine(LogVerbosity.Diagnostic, "Package Integrator fatal existption: " + e);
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
