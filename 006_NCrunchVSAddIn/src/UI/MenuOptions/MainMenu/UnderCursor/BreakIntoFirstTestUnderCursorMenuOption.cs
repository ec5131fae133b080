/*
 * Main menu command that runs the break-into-line command on the marker nearest the cursor in the
 * active editor, through UnderCursorMenuOption.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class BreakIntoFirstTestUnderCursorMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(BreakIntoLineCommand);
        }

        protected override int MainMenuId
        {
            get { return 1285; }
        }
    }
}
