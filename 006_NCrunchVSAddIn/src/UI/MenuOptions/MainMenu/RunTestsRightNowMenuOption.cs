/*
 * Main menu command that queues a passive run, with notification, of the tests for every component
 * in the current snapshot.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class RunTestsRightNowMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // The work is queued on the engine rather than done on the menu thread.
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // The snapshot components are read when the queued action runs, not at the time of
                // the click.
                new ModelTestExecutor().PassivelyExecuteTestsForComponentsWithNotification(
                    ServiceLocator.Get<ISnapshot>().SnapshotComponents);
            });
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 368; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}
