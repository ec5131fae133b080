/*
 * Describes one main menu entry: its command ID, owning menu ID and default visibility and enabled
 * state. It also provides a selection handler and a callback that runs once the main menu exists.
 */
using System;
using System.ComponentModel.Design;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public interface IMainMenuOption
    {
        void OnOptionSelected(object sender, EventArgs e);
        void OnMainMenuCreated();
        int GetMainMenuId { get; }
        CommandID CommandID { get; set; }
        bool IsVisibleByDefault { get; }
        bool IsEnabledByDefault { get; }
    }
}
