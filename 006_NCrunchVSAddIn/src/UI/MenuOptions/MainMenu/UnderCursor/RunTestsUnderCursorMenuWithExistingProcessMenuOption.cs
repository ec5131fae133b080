/*
 * Main menu command that runs the tests under the cursor in an existing process. It is enabled
 * only while the task termination setting is off, as RunTestsWithExistingProcessOption enforces.
 */
using nCrunch.Client.UI.ContextualCommands.Commands;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class RunTestsUnderCursorMenuWithExistingProcessMenuOption : RunTestsWithExistingProcessOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(RunTestsInExistingProcessCommand);
        }

        protected override int MainMenuId
        {
            get { return 1283; }
        }
    }
}
