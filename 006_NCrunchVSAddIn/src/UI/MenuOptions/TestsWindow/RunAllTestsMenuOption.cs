/*
 * A menu option that runs all tests. The click queues code into the engine that hands every
 * component of the snapshot to a new ModelTestExecutor for passive execution with notification.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core;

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
            // The snapshot is looked up when the queued code runs, not at click time.
            EngineActionRequester.QueueCodeWithinEngine(() => new ModelTestExecutor().PassivelyExecuteTestsForComponentsWithNotification(ServiceLocator.Get<ISnapshot>().SnapshotComponents));
        }
    }
}
