/*
 * Main-menu entry that asks the engine to run every pinned test in the solution. It needs no setup
 * when the menu is built and is visible and enabled from the start.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class RunPinnedTestsMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			// The filter runs inside the queued delegate, so the pinned set is read from the model
			// when the engine runs it, not when the user clicks. If no tests are pinned, an empty
			// sequence reaches MakeExecutionRequest.
			EngineActionRequester.QueueCodeWithinEngine(() =>
				Model.TestsInSolution
					.Where(x => x.IsPinned)
					.MakeExecutionRequest());
		}

		public void OnMainMenuCreated()
		{
		}

		public int GetMainMenuId
		{
			get { return 370; }
		}

		public CommandID CommandID
		{
            get { return _commandID;  }
			set { _commandID = value; }
		}

		public bool IsVisibleByDefault { get { return true; } }
		public bool IsEnabledByDefault { get { return true; } }
	}
}
