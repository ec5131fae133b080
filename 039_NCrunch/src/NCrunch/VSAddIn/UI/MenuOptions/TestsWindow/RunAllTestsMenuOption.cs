/*
 * A Tests Window toolbar option that queues work on the engine to run the tests of every component
 * in the current snapshot.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class RunAllTestsMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Run all tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 7;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // The snapshot is looked up inside the queued lambda, so it is read when the engine
            // runs the action, not when the button is clicked.
            EngineActionRequester.QueueCodeWithinEngine(() => new ModelTestExecutor().PassivelyExecuteTestsForComponentsWithNotification(ServiceLocator.Get<Core.ISnapshot>().SnapshotComponents));
        }
    }
}
