/*
 * Main menu command that runs the tests currently shown in the tests window. The visible tests are
 * captured at the click and then matched against the model's tests inside an action queued on the
 * engine. Only model tests whose TestName is among the captured items are executed.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core.Grid;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class RunTestsVisibleInTestsWindowMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Captured before queuing and copied into an array, so the later engine work uses what
            // was visible at the click rather than querying the window again.
            var visibleTests = ServiceLocator.Get<TestTree.TestsWindow>().GetVisibleTests().Cast<object>().ToArray();

            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // A hash set keeps each lookup in the filter below constant time. For example, 3
                // visible items against 500 model tests means 500 set lookups, not 1500
                // comparisons.
                var visibleTestsHash = visibleTests.ToHashSet();
                // An empty window gives an empty set, so no tests are passed on to the executor.
                var testsInGrid = ServiceLocator.Get<IModelDataStore>().AllTests.Where(t => visibleTestsHash.Contains(t.TestName)).ToArray();
                new ModelTestExecutor().ExecuteTests(testsInGrid, false, false, null);
            });
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 369; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}
