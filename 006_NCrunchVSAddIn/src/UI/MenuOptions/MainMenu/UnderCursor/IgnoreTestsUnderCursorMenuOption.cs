/*
 * Main menu command that runs the ignore-tests command on the marker nearest the cursor in the
 * active editor, through UnderCursorMenuOption.
 */
using nCrunch.Client.UI.ContextualCommands.Commands;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class IgnoreTestsUnderCursorMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(IgnoreTestsCommand);
        }

        protected override int MainMenuId
        {
            get { return 1286; }
        }
    }
}
