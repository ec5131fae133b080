/*
 * Main-menu entry that opens the engine mode customisation window as a dialog; it needs no setup
 * when the menu is built and is visible and enabled by default.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.VSAddIn.UI.EngineModeCustomisation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class CustomiseEngineModesMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, EventArgs e)
        {
            new EngineModeCustomisationWindow().ShowDialogInFront();
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 1027;

        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}
