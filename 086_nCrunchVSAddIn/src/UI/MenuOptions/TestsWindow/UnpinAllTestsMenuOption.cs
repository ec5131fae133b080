/*
 * A toolbar button that clears every pinned test. The reset is queued to run inside the engine
 * rather than being done on the UI thread's data.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Core.TestTree;
using nCrunch.VSAddIn.Properties;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class UnpinAllTestsMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return Resources.STR_TestsWindow_MenuUnpinAllTests;
        }

        protected override int GetOptionImageIndex()
        {
            return 16;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Runs later, within the engine, so the window reflects the change only after the
            // engine has processed it.
            EngineActionRequester.QueueCodeWithinEngine(i => i.TestService.PinnedTree.Reset());
        }
    }
}
