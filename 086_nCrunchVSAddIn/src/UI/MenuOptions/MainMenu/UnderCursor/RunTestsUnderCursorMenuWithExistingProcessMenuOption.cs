/*
 * Under-cursor entry targeting RunTestsInExistingProcessCommand. Through its base class, it is
 * enabled only while test runner tasks are kept alive after execution.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
	public class RunTestsUnderCursorMenuWithExistingProcessMenuOption : RunTestsWithExistingProcessOption, IMainMenuOption
	{
		protected override int MainMenuId { get { return 1283; } }

        protected override Type GetTargetCommandType()
        {
            return typeof(RunTestsInExistingProcessCommand);
        }
	}
}
