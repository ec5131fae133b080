/*
 * Adds a tool window menu entry that runs the tests currently visible in the tests window, handing
 * them to the engine as a queued action.
 */
#region Using Directives

using System;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree;
using AppResources = Resources.Application;

#endregion

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class RunVisibleTestsMenuOption : ToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return AppResources.RunVisibleTestsText;
        }

        protected override int GetOptionImageIndex()
        {
            return (int) ToolWindowImage.RunSelectedTest;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Tests with a null or empty name are dropped. ToArray runs the query at click time,
            // so the queued action gets the tests visible then rather than whatever the tree shows
            // when the engine later runs it.
            var visibleTests = ServiceLocator.Get<TestsWindow>().GetVisibleTests().Where(test => !string.IsNullOrEmpty(test.Name)).ToArray();
            EngineActionRequester.QueueCodeWithinEngine(() => this.OnRunTestsRequested(visibleTests));
        }
    }
}
