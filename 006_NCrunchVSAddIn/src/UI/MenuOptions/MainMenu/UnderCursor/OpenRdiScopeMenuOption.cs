/*
 * Main menu command that runs the open-Rdi-scope command on the marker nearest the cursor in the
 * active editor, through UnderCursorMenuOption.
 */
using System.ComponentModel.Design;
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class OpenRdiScopeMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(OpenRdiScopeCommand);
        }

        protected override int MainMenuId
        {
            get { return 1302; }
        }
    }
}
