/*
 * Main-menu entry that queues engine work to build an execution plan from all tests in the
 * solution and run it straight away.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class RunTestsRightNowMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			// Both the plan building and Execute happen inside the engine's queue, so the test
			// list is read when the engine gets to this delegate, not when the user clicks.
			EngineActionRequester.QueueCodeWithinEngine(() =>
				Model.TestsInSolution.BuildObservedExecutionPlan().Execute());
		}

		public void OnMainMenuCreated()
		{
		}

		public int GetMainMenuId
		{
			get { return 368; }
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
