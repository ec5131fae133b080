/*
 * Runs every test currently visible in the tests window. The visible test names are copied into an
 * array, without nulls, when the option is selected. Inside the queued engine action each name is
 * then looked up as a test, and names that no longer match a test are skipped.
 */
using System;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class RunVisibleTestsMenuOption : TestsWindowMenuOption
	{
        protected override String GetOptionText()
		{
			return "Run visible tests";
		}

		protected override int GetOptionImageIndex()
		{
			return 9;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
            var visibleTestNames = ServiceLocator.Get<UI.TestTree.TestsWindow>().GetVisibleTests().Where(t => t != null).ToArray();

            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                Engine.RunTests(visibleTestNames.Select(n => Solution.GetTestByNameOrDefault(n)).Where
                    (t => t != null));
            });
        }
	}
}
