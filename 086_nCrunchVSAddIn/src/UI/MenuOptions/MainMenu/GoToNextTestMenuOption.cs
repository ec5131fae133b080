/*
 * Main-menu entry that, when chosen, gets the shared CodeNavigator from the service locator and
 * moves to the next test.
 */
using System;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Navigation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class GoToNextTestMenuOption : GoToMenuOption, IMainMenuOption
	{
		public void OnOptionSelected(object sender, EventArgs e)
		{
			ServiceLocator.Get<CodeNavigator>().NavigateToNextTest();
		}

		public int GetMainMenuId
		{
			get { return 5462; }
		}
	}
}
