/*
 * Main menu command that runs every pinned test. The click handler only queues work on the engine.
 * The pinned tests are picked from the model data store inside that queued action and passed to
 * ModelTestExecutor.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core.Grid;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class RunPinnedTestsMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // The whole lookup and execution is queued on the engine rather than run on the menu's
            // calling thread.
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // Filtering happens when the queued action runs, so pins changed after the click
                // but before execution are included. ToArray fixes the set that is handed on; if
                // no test is pinned, it is empty.
                var pinnedTests = ServiceLocator.Get<IModelDataStore>().AllTests.Where(t => t.IsPinned).ToArray();
                new ModelTestExecutor().ExecuteTests(pinnedTests, false, false, null);
            });
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 370; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}
