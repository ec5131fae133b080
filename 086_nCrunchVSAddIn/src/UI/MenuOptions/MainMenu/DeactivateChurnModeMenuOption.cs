/*
 * Main menu command, id 849, that ends churn mode by publishing a deactivation event. It mirrors
 * the activate command: the same four engine and churn events update two flags. The command is
 * shown only while churn mode is active and enabled only while engines are available, so the two
 * churn commands swap visibility as churn mode starts and stops.
 */
using System.ComponentModel.Design;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class DeactivateChurnModeMenuOption : IMainMenuOption
	{
		private bool _isChurnModeActive;
		private bool _enginesAvailable;
		/// <summary>
		/// These fields cache the state last pushed to the menu, starting at hidden and enabled to
		/// match IsVisibleByDefault and IsEnabledByDefault.
		/// </summary>
		private bool _visibility;
		private bool _isEnabled = true;
		private CommandID _commandId;

		public DeactivateChurnModeMenuOption()
		{
			EventRouter.SubscribeTo<EngineEnabledEvent>(OnModeChanged);
			EventRouter.SubscribeTo<EngineDisabledEvent>(OnModeChanged);
			EventRouter.SubscribeTo<ChurnModeActivatedEvent>(OnModeChanged);
			EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(OnModeChanged);
		}

		private void OnModeChanged(ChurnModeDeactivatedEvent @event)
		{
			_isChurnModeActive = false;
			RefreshMenuState();
		}

		private void OnModeChanged(ChurnModeActivatedEvent @event)
		{
			_isChurnModeActive = true;
			RefreshMenuState();
		}

		private void OnModeChanged(EngineDisabledEvent @event)
		{
			// When the engines go away, churn mode ends and the command is hidden.
			_isChurnModeActive = false;
			_enginesAvailable = false;
			RefreshMenuState();
		}

		private void OnModeChanged(EngineEnabledEvent @event)
		{
			_enginesAvailable = true;
			RefreshMenuState();
		}

		private void RefreshMenuState()
		{
			// Example: if churn mode is activated while engines are enabled, visible and enabled
			// are both true.
			bool shouldBeVisible = _isChurnModeActive;
			bool shouldBeEnabled = _enginesAvailable;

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

		#region IMainMenuOption Members

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // This class's own handler also receives the event and hides the command.
            EventRouter.Publish(new ChurnModeDeactivatedEvent(true));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 849;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => false;

        public bool IsEnabledByDefault => true;

        #endregion
	}
}
