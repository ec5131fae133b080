/*
 * Main menu command that shows the current line's menu for the nearest marker. Because it derives
 * from RunTestsWithExistingProcessOption, its enabled state also follows the task termination
 * setting.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
    public class ShowCurrentLineMenuMenuOption : RunTestsWithExistingProcessOption, IMainMenuOption
    {
        protected override Type GetTargetCommandType()
        {
            return typeof(ShowCurrentLineMenuCommand);
        }

        protected override int MainMenuId
        {
            get { return 1301; }
        }
    }
}
