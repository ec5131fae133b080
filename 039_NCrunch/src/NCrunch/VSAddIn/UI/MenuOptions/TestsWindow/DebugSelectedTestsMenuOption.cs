/*
 * Reuses the run-selected-tests option but shows the debugger text and image and runs
 * DebugTestsInNewProcessCommand.
 */
using System;
using nCrunch.Client.UI.ContextualCommands.Commands;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class DebugSelectedTestsMenuOption : RunSelectedTestsMenuOption {
		protected override string GetOptionText()
		{
			return "Run selected test(s) with debugger";
		}

		protected override int GetOptionImageIndex()
		{
			return 13;
		}

		protected override Type ContextualCommand => typeof (DebugTestsInNewProcessCommand);
	}
}
