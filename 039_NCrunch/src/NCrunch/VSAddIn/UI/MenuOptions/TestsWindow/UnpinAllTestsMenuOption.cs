/*
 * A Tests Window option that queues work on the engine to unpin every test in the model store.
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
            // AllTests is read inside the queued action, so the tests unpinned are those the store
            // knows about when the engine runs it.
            EngineActionRequester.QueueCodeWithinEngine(() => new ModelTestPinner().UnpinTests(ServiceLocator.Get<IModelDataStore>().AllTests));
        }
    }
}
