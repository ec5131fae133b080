/*
 * Main-menu entry that, when chosen, gets the shared CodeNavigator from the service locator and
 * steps back to the previous test.
 */
using System;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Navigation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class GoToPreviousTestMenuOption : GoToMenuOption, IMainMenuOption
	{
		public void OnOptionSelected(object sender, EventArgs e)
		{
			ServiceLocator.Get<CodeNavigator>().NavigateToPreviousTest();
		}

		public int GetMainMenuId
		{
			get { return 5463; }
		}
	}
}
