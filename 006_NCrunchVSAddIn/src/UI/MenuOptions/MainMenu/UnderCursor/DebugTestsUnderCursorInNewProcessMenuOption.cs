/*
 * Main menu command that runs the debug-tests-in-new-process command on the marker nearest the
 * cursor in the active editor, through UnderCursorMenuOption.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class DebugTestsUnderCursorInNewProcessMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(DebugTestsInNewProcessCommand);
        }
        
        protected override int MainMenuId
        {
            get { return 1289; }
        }
    }
}
