/*
 * Tests-window toolbar option that unpins every test in the model data store. The work is queued
 * to run within the engine rather than on the caller's thread, and the store's test list is read
 * only when the queued code runs.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class UnpinAllTestsMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Unpin all tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 16;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            EngineActionRequester.QueueCodeWithinEngine(() => new ModelTestPinner().UnpinTests(ServiceLocator.Get<IModelDataStore>().AllTests));
        }
    }
}
