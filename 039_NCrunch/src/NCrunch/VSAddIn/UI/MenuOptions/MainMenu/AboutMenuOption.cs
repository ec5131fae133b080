/*
 * A main-menu entry that opens the About window as a modal dialog when chosen; it is visible and
 * enabled by default and needs no work when the main menu is built.
 */
using System;
using System.ComponentModel.Design;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class AboutMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, EventArgs e)
        {
            new AboutWindow().ShowDialogInFront();
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 320;

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => true;
    }
}
