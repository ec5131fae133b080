/*
 * Declares a command menu initialised with a command set Guid, with handlers per CommandID whose
 * enabled, visible and checked states can change, and a popup.
 */
using System;
using System.ComponentModel.Design;

namespace nCrunch.VSAddIn.UI
{
  public interface IVsMenu
  {
    void InitialiseMenu( Guid commandSetGuid );
    void AddCommandHandler( EventHandler handler, CommandID id, bool visibleByDefault, bool enabledByDefault );
    void SetMenuCommandEnabledStatus( CommandID id, bool isEnabled );
    void SetMenuCommandVisibility( CommandID id, bool isVisible );
    void SetMenuCommandCheckedStatus( CommandID id, bool isChecked );
    void ShowPopUp();
    bool IsPopupOpen();
  }
}
