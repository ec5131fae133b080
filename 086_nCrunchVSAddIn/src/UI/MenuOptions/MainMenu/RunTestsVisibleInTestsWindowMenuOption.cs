/*
 * Main-menu entry that runs the tests currently visible in the tests window. It reads the visible
 * entries on the calling thread, then hands the engine a delegate that matches them against the
 * model's tests and requests their execution.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using NCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class RunTestsVisibleInTestsWindowMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			// ToArray takes a snapshot at click time, so later changes to the tree's filtering do
			// not affect what the queued delegate sees.
			var visibleTests = ServiceLocator.Get<TestsWindow>().GetVisibleTests().Cast<object>().ToArray();

			EngineActionRequester.QueueCodeWithinEngine(() =>
			{
				// Cast throws InvalidCastException if any snapshot element is not a TestName.
				var visibleTestNames = visibleTests.Cast<TestName>();
				// The set compares entries with the fully-qualified comparer rather than by
				// reference, so model tests that are different objects can still match visible
				// entries.
				var visibleTestNamesAsHashSet = new System.Collections.Generic.HashSet<object>(visibleTestNames, new TestName.FullyQuailifiedEqualityComparer());
				// Each model test is looked up in the set in constant time. If nothing is visible,
				// no test matches and an empty sequence is requested.
				Model.TestsInSolution.Where(x => visibleTestNamesAsHashSet.Contains(x)).MakeExecutionRequest();
			});
		}

		public void OnMainMenuCreated()
		{
		}

		public int GetMainMenuId
		{
			get { return 369; }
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
