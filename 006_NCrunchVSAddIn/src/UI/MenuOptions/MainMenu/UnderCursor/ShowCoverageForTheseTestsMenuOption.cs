/*
 * Main menu command that runs the show-coverage-for-these-tests-only command on the marker nearest
 * the cursor in the active editor, through UnderCursorMenuOption.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class ShowCoverageForTheseTestsMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(ShowCodeCoverageForTheseTestsOnlyCommand);
        }

        protected override int MainMenuId
        {
            get { return 1300; }
        }
    }
}
