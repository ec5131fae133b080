/*
 * Main-menu entry that, when chosen, gets the shared CodeNavigator from the service locator and
 * jumps to the next build or test failure.
 */
using System;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Navigation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class GoToNextBuildOrTestFailureMenuOption : GoToMenuOption, IMainMenuOption
	{
		public void OnOptionSelected(object sender, EventArgs e)
		{
			ServiceLocator.Get<CodeNavigator>().NavigateToNextBuildOrTestFailure();
		}

		public int GetMainMenuId
		{
			get { return 5458; }
		}
	}
}
