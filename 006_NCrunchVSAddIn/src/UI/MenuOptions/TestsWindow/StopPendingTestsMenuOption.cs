/*
 * One menu item that switches between clearing queued tests and killing executing ones, driven by
 * StopButtonStateUpdateRequestedEvent. Each event stores the new state, disables the item for the
 * Disabled state and refreshes it. The text, the image and the click action all read that stored
 * state.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.TestPipeline;
using nCrunch.Client.UI;
using nCrunch.Client.UI.StopButton;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class StopPendingTestsMenuOption : TestsWindowMenuOption
    {
        private StopButtonState _currentState;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // Disabled until the first state event arrives.
            _toolMenuItem.Enabled = false;

            EventRouter.SubscribeTo<StopButtonStateUpdateRequestedEvent>(stopButtonStateUpdateRequested, EventSubscriptionThread.UI);
        }

        private void stopButtonStateUpdateRequested(StopButtonStateUpdateRequestedEvent e)
        {
            _currentState = e.NewState;
            _toolMenuItem.Enabled = _currentState != StopButtonState.Disabled;
            // Refreshed so the item can show the text and image for the new state.
            RefreshMenuItemVisibleState();
        }

        protected override string GetOptionText()
        {
            return _currentState == StopButtonState.Cancel ? "Kill all executing tests" : "Stop pending tests (clear queue)";
        }

        protected override int GetOptionImageIndex()
        {
            return _currentState == StopButtonState.Cancel ? 18 : 15;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // In the Cancel state, running test tasks are terminated through an event. In any
            // other state, the queue is cleared by stopping the pipeline inside the engine.
            if (_currentState == StopButtonState.Cancel)
            {
                EventRouter.Publish(new TerminateAllTestTasksRequestedEvent());
            }
            else
            {
                EngineActionRequester.QueueCodeWithinEngine(() => ServiceLocator.Get<ITestPipelineManager>().StopProcessing());
            }
        }
    }
}
