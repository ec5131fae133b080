/*
 * Main menu command that moves the editor to the previous test through the CodeNavigator service,
 * under a fixed command id.
 */
using nCrunch.VSAddIn.UI.Navigation;
using nCrunch.Common;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class GoToPreviousTestMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Navigation is left entirely to CodeNavigator.
            ServiceLocator.Get<CodeNavigator>().NavigateToPreviousTest();
        }

        public int GetMainMenuId
        {
            get { return 5463; }
        }
    }
}
