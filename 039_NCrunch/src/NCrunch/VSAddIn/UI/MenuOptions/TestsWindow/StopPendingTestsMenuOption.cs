/*
 * A toolbar button whose label, icon and action follow the latest StopButtonState published on the
 * event router. In the StopAllTasks state it kills all executing tests by publishing an event. In
 * any other state it clears the engine's queue of pending tests. It starts disabled and is enabled
 * whenever the state is anything other than None.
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
            // Disabled until a state event says there is something to stop.
            _toolMenuItem.Enabled = false;

            EventRouter.SubscribeTo<StopButtonStateUpdateRequestedEvent>(
                stopButtonStateUpdateRequested,
                EventSubscriptionThread.IfInUI);
        }

        private void stopButtonStateUpdateRequested(StopButtonStateUpdateRequestedEvent e)
        {
            _currentState = e.NewState;
            _toolMenuItem.Enabled = (_currentState != StopButtonState.None);
            // Refreshes the item after the state change so that what it shows can follow the new
            // state.
            RefreshMenuItemVisibleState();
        }

        protected override string GetOptionText()
        {
            // The same state check drives the label, the icon and the action, so all three always
            // agree.
            if (_currentState == StopButtonState.StopAllTasks)
                return "Kill all executing tests";
            return "Stop pending tests (clear queue)";
        }

        protected override int GetOptionImageIndex()
        {
            if (_currentState == StopButtonState.StopAllTasks)
                return 18;
            return 15;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // A kill is requested through an event, while clearing the queue runs on the engine
            // via ITestPipelineManager.StopProcessing.
            if (_currentState == StopButtonState.StopAllTasks)
                EventRouter.Publish(new TerminateAllTestTasksRequestedEvent());
            else
                EngineActionRequester.QueueCodeWithinEngine(() => ServiceLocator.Get<ITestPipelineManager>().StopProcessing());
        }
    }
}
