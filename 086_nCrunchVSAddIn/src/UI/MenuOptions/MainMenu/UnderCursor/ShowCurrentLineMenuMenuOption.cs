/*
 * Under-cursor entry targeting ShowCurrentLineMenuCommand. Through its base class, it is enabled
 * only while test runner tasks are not terminated on completion.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
	public class ShowCurrentLineMenuMenuOption : RunTestsWithExistingProcessOption, IMainMenuOption
	{
        protected override int MainMenuId { get { return 1301;}}

        protected override Type GetTargetCommandType()
        {
            return typeof (ShowCurrentLineMenuCommand);
        }
    }
}
