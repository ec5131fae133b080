/*
 * Contract for a main menu command: a selection handler, a hook run once the menu exists, its menu
 * id, command id and default state.
 */
using System;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public interface IMainMenuOption
    {
        void OnOptionSelected(object sender, EventArgs e);
        void OnMainMenuCreated();

        int GetMainMenuId { get; }
        System.ComponentModel.Design.CommandID CommandID { get; set; }
        bool IsVisibleByDefault { get; }
        bool IsEnabledByDefault { get; }
    }
}
