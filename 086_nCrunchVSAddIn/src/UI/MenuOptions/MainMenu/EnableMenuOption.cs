/*
 * Main menu command, id 259, that asks for the system to be switched on by publishing an
 * enable-attempt event. It is visible only while engines are not available. It is enabled only
 * when a solution is open, no IDE restart is pending and no enablement request is outstanding. A
 * request is marked on selection or on a system enabled event, and it is cleared by engine,
 * solution, abort and restart events, so the command stays greyed out between asking and getting
 * an answer.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Client.EngineHosting;
using nCrunch.Core.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class EnableMenuOption : IMainMenuOption
	{
		private bool _solutionOpen;
		private bool _enginesAvailable;
		/// <summary>
		/// This flag is never cleared in this class, so after a restart-required event the command
		/// stays disabled.
		/// </summary>
		private bool _restartRequired;
		private bool _enablementRequested;
		/// <summary>
		/// These fields cache the state last pushed to the menu, starting at visible and disabled
		/// to match the defaults.
		/// </summary>
		private bool _visibility = true;
		private bool _isEnabled;
		private CommandID _commandId;

		public EnableMenuOption()
		{
			EventRouter.SubscribeTo<SystemEnabledEvent>(OnModeChanged);
			EventRouter.SubscribeTo<EngineEnabledEvent>(OnModeChanged);
			EventRouter.SubscribeTo<EngineDisabledEvent>(OnModeChanged);

			EventRouter.SubscribeTo<DteSolutionOpenedEvent>(OnModeChanged);
			EventRouter.SubscribeTo<DteSolutionClosedEvent>(OnModeChanged);
			EventRouter.SubscribeTo<SystemEnablementAborted>(OnModeChanged);
			EventRouter.SubscribeTo<IdeRestartRequiredEvent>(restartRequired);
		}

		private void OnModeChanged(SystemEnabledEvent systemEnabledEvent)
		{
			_enablementRequested = true;
			OnModeChanged();
		}

		private void OnModeChanged(EngineEnabledEvent _)
		{
			_enablementRequested = false;
			_enginesAvailable = true;

			OnModeChanged();
		}

		/// <summary>
		/// An aborted enablement clears the request, which re-enables the command if a solution is
		/// still open and no restart is needed.
		/// </summary>
		private void OnModeChanged(SystemEnablementAborted x)
		{
			_enablementRequested = false;
			OnModeChanged();
		}

		private void OnModeChanged(EngineDisabledEvent _)
		{
			_enginesAvailable = false;
			_enablementRequested = false;

			OnModeChanged();
		}

		/// <summary>
		/// The command is disabled by default, so opening a solution is what first lets it become
		/// enabled.
		/// </summary>
		private void OnModeChanged(DteSolutionOpenedEvent _)
		{
			_solutionOpen = true;
			_enablementRequested = false;

			OnModeChanged();
		}

		private void OnModeChanged(DteSolutionClosedEvent _)
		{
			_solutionOpen = false;
			_enablementRequested = false;

			OnModeChanged();
		}

		public void restartRequired(IdeRestartRequiredEvent e)
		{
			_restartRequired = true;
			_enablementRequested = false;

			OnModeChanged();
		}

		private void OnModeChanged()
		{
			bool shouldBeVisible = !_enginesAvailable;
			// Example: with a solution open, no restart pending and no request outstanding,
			// enabled is true. Clicking sets the request flag, and enabled becomes false.
			bool shouldBeEnabled = _solutionOpen && !_restartRequired && !_enablementRequested;

			var vsMenu = ServiceLocator.Get<IVsMenu>();

			if (_visibility != shouldBeVisible)
			{
				_visibility = shouldBeVisible;
				vsMenu.SetMenuCommandVisibility(CommandID, shouldBeVisible);
			}

			if (_isEnabled != shouldBeEnabled)
			{
				_isEnabled = shouldBeEnabled;
				vsMenu.SetMenuCommandEnabledStatus(CommandID, shouldBeEnabled);
			}
		}

		public void OnOptionSelected(object sender, EventArgs e)
		{
			try
			{
				// The request flag is set and pushed to the menu before the event goes out, so the
				// command is greyed out while the attempt runs.
				_enablementRequested = true;
				OnModeChanged();
				var enableAttemptedEvent = new SystemEnableAttemptedEvent();

				EventRouter.Publish(enableAttemptedEvent);
			}
			catch (Exception x)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(x, ErrorCategory.Default);
			}
		}

        #region IMainMenuOption Members

        public void OnMainMenuCreated()
        {

        }

        public int GetMainMenuId => 259;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => false;

        #endregion
	}
}
