/*
 * Runs every test currently visible in the tests window, except tests marked explicit.
 */
using System;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class RunVisibleTestsMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Run all tests visible here";
        }

        protected override int GetOptionImageIndex()
        {
            return 9;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Visible tests are read on the clicking thread before anything is queued, and
            // fixture-level rows are dropped; the queued engine code only sees this array.
            var visibleTests = ServiceLocator.Get<nCrunch.VSAddIn.UI.TestTree.TestsWindow>().GetVisibleTests().Where(t => !t.IsFixtureTest).ToArray();
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // Inside the engine, the tree tests are resolved to model tests, and those whose
                // discovery data marks them explicit are skipped.
                var modelTests = ServiceLocator.Get<IModelDataStore>().ResolveTests(visibleTests).Where(t => !t.DiscoveryData.IsExplicit).ToArray();
                new ModelTestExecutor().ExecuteTests(modelTests, true, false, null);
            });
        }
    }
}
