/*
 * A Tests Window option that runs only the tests the window currently shows, skipping fixture rows
 * and explicit tests.
 */
using System;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Common;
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
            // The visible tests are collected on the calling thread before queuing, and
            // fixture-level entries are dropped here.
            var visibleTests = ServiceLocator.Get<global::nCrunch.VSAddIn.UI.TestTree.TestsWindow>().GetVisibleTests().Where(t => !t.IsFixtureTest).ToArray();
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // Inside the engine the visible tests are resolved against the model store, and
                // explicit tests are filtered out, so only non-explicit visible tests run.
                var tests = ServiceLocator.Get<IModelDataStore>().ResolveTests(visibleTests).Where(t => !t.DiscoveryData.IsExplicit).ToArray();
                new ModelTestExecutor().ExecuteTests(tests, true, false, null);
            });
        }
    }
}
