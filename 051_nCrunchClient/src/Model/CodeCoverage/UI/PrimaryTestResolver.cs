/*
 * Chooses which of a set of tests to treat as primary, favouring the test last selected in the
 * tests window. That selection is kept current by an event subscription made at construction.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	public class PrimaryTestResolver
	{
		private TestName _testsWindowSelectedTest;

		public PrimaryTestResolver()
		{
			EventRouter.SubscribeTo<TestsWindowTestSelectedEvent>(testsWindowTestSelected);
		}

		private void testsWindowTestSelected(TestsWindowTestSelectedEvent e)
		{
			_testsWindowSelectedTest = e.SelectedTest;
		}

		public SelectedPrimaryTest SelectPrimaryTest(IList<ModelTest> availableTests)
		{
			var source = PrimaryTestSource.NoTestsAvailable;
			var fixtureTest = _testsWindowSelectedTest?.TestFixtureName;

			// Orders by the selected test itself, then its fixture test, then any test in the same
			// fixture, then failing tests, then friendly name. An empty list yields null.
			var primaryTest = availableTests
				.OrderByDescending(x => x.TestName == _testsWindowSelectedTest)
				.ThenByDescending(x => x.TestName == fixtureTest)
				.ThenByDescending(x => x.TestName.TestFixtureName == _testsWindowSelectedTest?.TestFixtureName)
				.ThenByDescending(x => x.ExecutionOutput.IsFail)
				.ThenBy(x => x.FriendlyDisplayName)
				.FirstOrDefault();

			if (primaryTest != null)
			{
				// An exact or same-fixture match is reported as the tests-window selection;
				// otherwise the source depends on whether the chosen test fails. It stays
				// NoTestsAvailable when nothing was chosen.
				if (primaryTest.TestName == _testsWindowSelectedTest || primaryTest.TestName.TestFixtureName == _testsWindowSelectedTest?.TestFixtureName)
					source = PrimaryTestSource.SelectedInTestsWindow;
				else if (primaryTest.ExecutionOutput.IsFail)
					source = PrimaryTestSource.FirstFailingTest;
				else
					source = PrimaryTestSource.FirstAvailableTest;
			}

			return new SelectedPrimaryTest(source, primaryTest);
		}
	}
}
