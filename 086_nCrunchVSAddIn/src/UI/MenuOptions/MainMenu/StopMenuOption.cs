/*
 * Main-menu entry that cancels the engine's work, and whose enabled state follows the stop button.
 * After the menu is built, it listens on the UI thread for stop-button state events and queues an
 * update of its command's enabled flag whenever that state actually changes.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.UI.StopButton;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class StopMenuOption : IMainMenuOption
	{
		/// <summary>
		/// Last enabled state pushed to the command. It starts at false, matching
		/// IsEnabledByDefault, so an initial Disabled event changes nothing.
		/// </summary>
		private bool _lastIsEnabledByDefaultValue;
		private CommandID _commandID;
		
		public void OnOptionSelected(object sender, EventArgs e)
		{
			EngineActionRequester.QueueCodeWithinEngine(() => NCrunch.Plugin.EngineStop.CancelEngine());
		}

		public void OnMainMenuCreated()
		{
			EventRouter.SubscribeTo<StopButtonStateUpdateRequestedEvent>(HandleStopButtonStateUpdateRequest, EventSubscriptionThread.UIThread);
		}

		private void HandleStopButtonStateUpdateRequest(StopButtonStateUpdateRequestedEvent e)
		{
			var newValue = e.NewState == StopButtonState.Enabled;
			
			// Repeated states return early. For example, two Enabled events in a row queue only
			// one update.
			if (_lastIsEnabledByDefaultValue == newValue) 
				return; 
			
			_lastIsEnabledByDefaultValue = newValue;
			// The null-conditional skips the update if no CommandID has been assigned yet, but
			// _lastIsEnabledByDefaultValue has already been changed by then.
			QueuedActionHandler.QueueUIAction(() => _commandID?.SetIsEnabled(newValue), false);
		}

		public int GetMainMenuId
		{
			get { return 371; }
		}

		public CommandID CommandID
		{
            get { return _commandID;  }
			set { _commandID = value; }
		}

		public bool IsVisibleByDefault { get { return true; } }
		public bool IsEnabledByDefault { get { return false; } }
	}
}
