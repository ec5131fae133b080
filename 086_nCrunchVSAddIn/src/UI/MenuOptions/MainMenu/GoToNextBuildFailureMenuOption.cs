/*
 * Main-menu entry that, when chosen, gets the shared CodeNavigator from the service locator and
 * moves to the next build failure.
 */
using System;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Navigation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class GoToNextBuildFailureMenuOption : GoToMenuOption, IMainMenuOption
	{
		public void OnOptionSelected(object sender, EventArgs e)
		{
			ServiceLocator.Get<CodeNavigator>().NavigateToNextBuildFailure();
		}

		public int GetMainMenuId
		{
			get { return 5456; }
		}
	}
}
