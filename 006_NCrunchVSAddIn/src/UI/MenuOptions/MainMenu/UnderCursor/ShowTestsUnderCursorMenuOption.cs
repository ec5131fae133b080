/*
 * Main menu command that runs the show-tests command on the marker nearest the cursor in the
 * active editor, through UnderCursorMenuOption.
 */
using nCrunch.Client.UI.ContextualCommands.Commands;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class ShowTestsUnderCursorMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(ShowTestsCommand);
        }

        protected override int MainMenuId
        {
            get { return 1298; }
        }        
    }
}
