/*
 * Adds a "Run all tests" option (image index 7). Selecting it queues Engine.RunAllTests through
 * EngineActionRequester to run within the engine instead of calling it from the menu event.
 */
using System;
using nCrunch.Client.EngineHosting;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class RunAllTestsMenuOption : TestsWindowMenuOption
	{
        protected override String GetOptionText()
		{
			return "Run all tests";
		}

		protected override int GetOptionImageIndex()
		{
			return 7;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
			EngineActionRequester.QueueCodeWithinEngine(() => Engine.RunAllTests());
		}
	}
}
