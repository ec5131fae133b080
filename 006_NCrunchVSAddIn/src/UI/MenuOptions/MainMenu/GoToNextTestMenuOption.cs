/*
 * Main menu command that moves the editor to the next test through the CodeNavigator service,
 * under a fixed command id.
 */
using nCrunch.VSAddIn.UI.Navigation;
using nCrunch.Common;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class GoToNextTestMenuOption : GoToMenuOption, IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Navigation is left entirely to CodeNavigator.
            ServiceLocator.Get<CodeNavigator>().NavigateToNextTest();
        }

        public int GetMainMenuId
        {
            get { return 5462; }
        }
    }
}
