/*
 * Under-cursor main-menu entry that gives its base class a fixed menu id and BreakIntoLineCommand
 * as its target command type.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor
{
	public class BreakIntoFirstTestUnderCursorMenuOption : UnderCursorMenuOption, IMainMenuOption
    {
        protected override int MainMenuId { get { return 1285;}}

        protected override Type GetTargetCommandType()
        {
            return typeof (BreakIntoLineCommand);
        }
    }
}
