/*
 * Under-cursor entry targeting DebugTestsInExistingProcessCommand. Its base class keeps it enabled
 * only while test runner tasks are not terminated on completion.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
	public class DebugTestsUnderCursorWithExistingProcessMenuOption : RunTestsWithExistingProcessOption, IMainMenuOption
	{
        protected override int MainMenuId { get { return 1284; } }

        protected override Type GetTargetCommandType()
        {
            return typeof(DebugTestsInExistingProcessCommand);
        }
	}
}
