/*
 * Main menu command that runs the show-exception command on the marker nearest the cursor in the
 * active editor, through UnderCursorMenuOption.
 */
using nCrunch.Client.UI.ContextualCommands.Commands;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class ShowExceptionDetailsUnderCursorMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(ShowExceptionCommand);
        }

        protected override int MainMenuId
        {
            get { return 1297; }
        }
    }
}
