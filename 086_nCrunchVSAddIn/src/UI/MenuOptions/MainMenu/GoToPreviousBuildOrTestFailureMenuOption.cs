/*
 * Main-menu entry that, when chosen, gets the shared CodeNavigator from the service locator and
 * steps back to the previous build or test failure.
 */
using System;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Navigation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class GoToPreviousBuildOrTestFailureMenuOption : GoToMenuOption, IMainMenuOption
	{
		public void OnOptionSelected(object sender, EventArgs e)
		{
			ServiceLocator.Get<CodeNavigator>().NavigateToPreviousBuildOrTestFailure();
		}

		public int GetMainMenuId
		{
			get { return 5459; }
		}
	}
}
