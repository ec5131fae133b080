/*
 * Declares a main menu option: its selection handler, a menu-created callback, its menu id and
 * CommandID, and its default visibility and enabled state.
 */
using nCrunch.VSAddIn.Menu;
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
    bool IsEnabledByDefault{ get; }
  }
}
