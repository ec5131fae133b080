/*
 * Main menu command that moves the editor to the previous failing test through the CodeNavigator
 * service, under a fixed command id.
 */
using System;
using nCrunch.VSAddIn.UI.Navigation;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class GoToPreviousFailingTestMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Navigation is left entirely to CodeNavigator.
            ServiceLocator.Get<CodeNavigator>().NavigateToPreviousFailingTest();
        }

        public int GetMainMenuId
        {
            get { return 5461; }
        }
    }
}
