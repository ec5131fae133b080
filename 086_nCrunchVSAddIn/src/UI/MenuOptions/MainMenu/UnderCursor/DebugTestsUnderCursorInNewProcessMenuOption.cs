/*
 * Under-cursor main-menu entry that gives its base class a fixed id and
 * DebugTestsInNewProcessCommand as its target command type.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
	public class DebugTestsUnderCursorInNewProcessMenuOption : UnderCursorMenuOption, IMainMenuOption
	{
		protected override int MainMenuId { get { return 1289; } }

        protected override Type GetTargetCommandType()
        {
            return typeof(DebugTestsInNewProcessCommand);
        }
	}
}
