/*
 * Main menu command that runs the tests under the cursor in a new process, using the marker
 * nearest the cursor in the active editor, through UnderCursorMenuOption.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class RunTestsUnderCursorInNewProcessMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(RunTestsInNewProcessCommand);
        }
        
        protected override int MainMenuId
        {
            get {  return 1288; }
        }
    }
}
