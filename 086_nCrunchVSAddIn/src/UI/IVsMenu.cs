/*
 * Menu contract over Visual Studio commands: initialise with a command set GUID, then register a
 * handler per CommandID with default visibility and enablement. Each command's enabled, visible
 * and checked state can then be toggled, and a popup can be shown and queried.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;

namespace nCrunch.VSAddIn.UI
{
    public interface IVsMenu
    {
        void InitialiseMenu(Guid commandSetGuid);
        void AddCommandHandler(EventHandler handler, CommandID id, bool visibleByDefault, bool enabledByDefault);
        void SetMenuCommandEnabledStatus(CommandID id, bool isEnabled);
        void SetMenuCommandVisibility(CommandID id, bool isVisible);
        void SetMenuCommandCheckedStatus(CommandID id, bool isChecked);
        void ShowPopUp();
        bool IsPopupOpen();
    }
}
