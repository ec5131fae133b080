/*
 * Adds a "Reset" option (image index 8). Selecting it queues ResultAnalyser.ResetStoredTests as a
 * core action through QueuedActionHandler instead of calling it directly from the menu event.
 */
using nCrunch.Core.Threading;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class ResetMenuOption : TestsWindowMenuOption
	{
        protected override String GetOptionText()
		{
			return "Reset";
		}

		protected override int GetOptionImageIndex()
		{
			return 8;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
            QueuedActionHandler.QueueCoreAction(() => ResultAnalyser.ResetStoredTests());
		}
	}
}
