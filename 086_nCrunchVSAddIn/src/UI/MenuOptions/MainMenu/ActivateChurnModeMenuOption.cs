/*
 * Main menu command, id 848, that starts churn mode by publishing an activation event with an
 * empty test list. It tracks two flags from routed events: whether churn mode is active and
 * whether engines are available. It recomputes the command's state on each such event, so the
 * command is hidden while churn mode runs and enabled only while engines are available.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class ActivateChurnModeMenuOption : IMainMenuOption
	{
		private bool _isChurnModeActive;
		private bool _enginesAvailable;
		private CommandID _commandId;
		/// <summary>
		/// These fields cache the state last sent to the menu. They start at IsVisibleByDefault
		/// true and IsEnabledByDefault false, so the first refresh pushes only real changes.
		/// </summary>
		private bool _visibility = true;
		private bool _isEnabled;

		public ActivateChurnModeMenuOption()
		{
			EventRouter.SubscribeTo<EngineEnabledEvent>(OnModeChanged);
			EventRouter.SubscribeTo<EngineDisabledEvent>(OnModeChanged);

			EventRouter.SubscribeTo<ChurnModeActivatedEvent>(OnModeChanged);
			EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(OnModeChanged);
		}

		private void OnModeChanged(ChurnModeDeactivatedEvent _)
		{
			_isChurnModeActive = false;
			RefreshMenuState();
		}

		private void OnModeChanged(ChurnModeActivatedEvent _)
		{
			_isChurnModeActive = true;
			RefreshMenuState();
		}

		private void OnModeChanged(EngineDisabledEvent _)
		{
			// Disabling the engines also clears churn mode, so the command becomes visible again
			// but disabled.
			_isChurnModeActive = false;
			_enginesAvailable = false;
			RefreshMenuState();
		}

		private void OnModeChanged(EngineEnabledEvent _)
		{
			_enginesAvailable = true;
			RefreshMenuState();
		}

		private void RefreshMenuState()
		{
			// Example: with engines enabled and churn mode active, visible is false and enabled is
			// true, so the command is hidden but still enabled.
			bool shouldBeVisible = !_isChurnModeActive;
			bool shouldBeEnabled = _enginesAvailable;

			var vsMenu = ServiceLocator.Get<IVsMenu>();

			// Only differences from the cache reach the IDE menu.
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

		#region IMainMenuOption Members

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // This class's own subscription also receives the event, which hides the command until
            // churn mode is deactivated.
            EventRouter.Publish(new ChurnModeActivatedEvent(Array.Empty<TestName>()));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 848;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => false;

        #endregion
	}
}
