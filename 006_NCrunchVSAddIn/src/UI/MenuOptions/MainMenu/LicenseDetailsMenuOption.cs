/*
 * Main menu command that opens the license entry window through the UserManagerAdapter service. It
 * needs no setup when the menu is built.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class LicenseDetailsMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Passes null to ShowEntryWindow, so no argument is given to the window.
            ServiceLocator.Get<UserManagerAdapter>().ShowEntryWindow(null);
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 1536; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}
