/*
 * Adds a stop entry to the tool window menu that follows the stop button state published through
 * the event router. The entry starts disabled. Each state update arrives on the UI thread, stores
 * the state, enables the entry unless the state is Inactive, and refreshes it. In the RedBlocking
 * state the text, image and action switch to a forced stop; in any other state they use the soft
 * stop, and both stops are queued to run within the engine.
 */
using System;
using nCrunch.Client.UI.StopButton;
using nCrunch.Common.EventPiping;
using AppResources = Resources.Application;
using nCrunch.Client.EngineHosting;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class StopPendingTestsMenuOption : ToolWindowMenuOption
    {
        /// <summary>
        /// Holds the last state received. Until the first update it has the enum's default value,
        /// and the entry stays disabled.
        /// </summary>
        private StopButtonState _state;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            _toolMenuItem.Enabled = false;
            // The subscription asks for the UI thread because the handler changes the menu item
            // directly.
            EventRouter.SubscribeTo<StopButtonStateUpdateRequestedEvent>(OnStopButtonStateUpdate, EventSubscriptionThread.UI);
        }

        private void OnStopButtonStateUpdate(StopButtonStateUpdateRequestedEvent eventDetails)
        {
            _state = eventDetails.NewState;
            _toolMenuItem.Enabled = _state != StopButtonState.Inactive;
            // The refresh follows the state change because the text and image below are chosen
            // from the stored state.
            RefreshMenuItemVisibleState();
        }

        protected override string GetOptionText()
        {
            if (_state == StopButtonState.RedBlocking)
                return AppResources.ForceStopTestText;
            else
                return AppResources.StopTestText;
        }

        protected override int GetOptionImageIndex()
        {
            if (_state == StopButtonState.RedBlocking)
                return (int)ToolWindowImage.ForceStopTest;
            else
                return (int)ToolWindowImage.StopTest;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // The stop kind is chosen from the state at click time, not when the queued code runs
            // in the engine.
            if (_state == StopButtonState.RedBlocking)
                EngineActionRequester.QueueCodeWithinEngine(() => OnForceStop());
            else
                EngineActionRequester.QueueCodeWithinEngine(() => OnSoftStop());
        }
    }
}
