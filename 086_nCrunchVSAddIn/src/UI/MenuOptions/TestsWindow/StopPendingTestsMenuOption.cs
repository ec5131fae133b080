/*
 * Shows a stop option whose label, image and action follow the latest StopButtonState received
 * through StopButtonStateUpdateRequestedEvent. The item starts disabled and is enabled for any
 * state other than Hidden, and each update then calls RefreshMenuItemVisibleState. In the
 * ForceClear state the option reads "Reset State", uses image index 18 and clears the execution
 * handler's stuck state. In any other state it calls Engine.StopTests. Either way the work is
 * queued to run within the engine.
 */
using nCrunch.Client.EngineHosting;
using nCrunch.Client.UI.StopButton;
using nCrunch.Common.EventPiping;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class StopPendingTestsMenuOption : TestsWindowMenuOption
	{
		private StopButtonState _currentState;

		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			_toolMenuItem.Enabled = false;
            EventRouter.SubscribeTo<StopButtonStateUpdateRequestedEvent>(onStopButtonStateUpdated, EventSubscriptionThread.CoreActionThread);
		}

        private void onStopButtonStateUpdated(StopButtonStateUpdateRequestedEvent e)
		{
			_currentState = e.NewState;
            _toolMenuItem.Enabled = _currentState != StopButtonState.Hidden;
            RefreshMenuItemVisibleState();
        }

        protected override String GetOptionText()
		{
			if (_currentState == StopButtonState.ForceClear)
				return "Reset State";

			return "Stop Pending Tests";
		}

		protected override int GetOptionImageIndex()
		{
			if (_currentState == StopButtonState.ForceClear)
				return 18;

			return 15;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
			if (_currentState == StopButtonState.ForceClear)
			{
				EngineActionRequester.QueueCodeWithinEngine(() =>
					Solution.ExecutionHandler.ClearStuckState());
				return;
			}

			EngineActionRequester.QueueCodeWithinEngine(() => Engine.StopTests());
		}
	}
}
