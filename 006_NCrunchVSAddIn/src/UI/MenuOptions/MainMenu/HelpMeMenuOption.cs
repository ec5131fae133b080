/*
 * Main menu command that opens the online documentation overview page through UrlOpenerHelper. It
 * needs no setup when the menu is built.
 */
using System.ComponentModel.Design;
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class HelpMeMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Opening is handed to UrlOpenerHelper, which is given the fixed documentation
            // address.
            UrlOpenerHelper.OpenUrl("https://www.docs.example/documentation/overview");
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 384; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}
