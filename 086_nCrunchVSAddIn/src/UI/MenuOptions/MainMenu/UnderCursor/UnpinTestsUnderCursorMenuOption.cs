/*
 * Main-menu entry that runs the unpin-tests command at the marker nearest the cursor in the active
 * editor window; selection and registration come from UnderCursorMenuOption.
 */
using System;
using nCrunch.VSAddIn.UI.MenuOptions.Shared;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class UnpinTestsUnderCursorMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        /// <summary>
        /// Id returned to the menu system through GetMainMenuId.
        /// </summary>
        protected override int MainMenuId => 1299;

        protected override Type GetTargetCommandType()
        {
            // The type, not an instance, is handed to the editor window to execute.
            return typeof(UnpinTestsCommand);
        }
    }
}
