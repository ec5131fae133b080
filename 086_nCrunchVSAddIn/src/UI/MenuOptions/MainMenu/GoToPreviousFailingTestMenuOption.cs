/*
 * Main-menu entry that, when chosen, gets the shared CodeNavigator from the service locator and
 * steps back to the previous failing test.
 */
using System;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Navigation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class GoToPreviousFailingTestMenuOption : GoToMenuOption, IMainMenuOption
	{
		public void OnOptionSelected(object sender, EventArgs e)
		{
			ServiceLocator.Get<CodeNavigator>().NavigateToPreviousFailingTest();
		}

		public int GetMainMenuId
		{
			get { return 5461; }
		}
	}
}
