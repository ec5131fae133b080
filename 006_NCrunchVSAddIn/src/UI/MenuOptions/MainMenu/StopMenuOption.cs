/*
 * Main menu Stop command. Selecting it queues a stop of test pipeline processing on the engine.
 * After the menu is built, it follows stop button state events and enables the command only while
 * that state is Active. The UI change is queued to the UI thread.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.TestPipeline;
using nCrunch.Client.UI.StopButton;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class StopMenuOption : IMainMenuOption
    {
        /// <summary>
        /// Starts false, which matches IsEnabledByDefault being false, so the first Active event is
        /// taken as a real change.
        /// </summary>
        private bool _isEnabled;

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var testPipelineManager = ServiceLocator.Get<ITestPipelineManager>();
                testPipelineManager.StopProcessing();
            });
        }

        public void OnMainMenuCreated()
        {
            // Handled on the publishing thread, which is why the menu update below is queued to
            // the UI thread.
            EventRouter.SubscribeTo<StopButtonStateUpdateRequestedEvent>(stopButtonStateUpdateRequested, EventSubscriptionThread.Calling);
        }

        private void stopButtonStateUpdateRequested(StopButtonStateUpdateRequestedEvent e)
        {
            var newEnableState = e.NewState == StopButtonState.Active;
            // Skips updates that would not change anything. For example, with the cached value
            // false, an Active event sets it to true and queues one enable. A second Active event
            // queues nothing.
            if (_isEnabled != newEnableState)
            {
                _isEnabled = newEnableState;
                // The new state is captured in the lambda, so the queued action applies the value
                // that was computed here.
                QueuedActionHandler.QueueUIAction(() => ServiceLocator.Get<IVsMenu>().SetMenuCommandEnabledStatus(CommandID, newEnableState));
            }
        }

        public int GetMainMenuId
        {
            get { return 371; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => false;
    }
}
