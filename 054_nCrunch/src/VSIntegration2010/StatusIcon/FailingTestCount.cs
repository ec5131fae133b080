/*
 * Counts, once at construction, the failed tests in the UI data store, splitting them by whether
 * each result is current, and builds a status phrase from the two counts.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.VSIntegration2010.StatusIcon
{
	public class FailingTestCount
	{
		public FailingTestCount(IUIDataStore dataStore)
		{
			var allTests = dataStore.GetAllTests();

			var numberOfTestsCurrentlyFailing = 0;
			var numberOfTestsRecentlyFailing = 0;

			for(var i = 0; i < allTests.Count; i++)
			{
				var test = allTests[i];

				if (!test.HasFailed)
					continue;

				// A failed fixture-level entry is counted only when none of the tests in its
				// fixture has failed.
				if (test.TestId.IsFixtureTest && test.TestId.IsFixtureTest)
				{
					var testFixtureTests = dataStore.GetAllTestsForFixture(test.TestId);
					if (testFixtureTests.Any(t => t.HasFailed))
						continue;
				}

				// Failures with a current result count as currently failing; any other failure
				// counts as recently failing.
				if (test.IsCurrent)
					numberOfTestsCurrentlyFailing++;
				else
					numberOfTestsRecentlyFailing++;
			}

			CountOfTestsCurrentlyFailing = numberOfTestsCurrentlyFailing;
			CountOfTestsRecentlyFailing = numberOfTestsRecentlyFailing;
		}

		public int CountOfTestsCurrentlyFailing { get; private set; }

		public int CountOfTestsRecentlyFailing { get; private set; }

		public int CountOfAllFailingTests
		{
			get { return CountOfTestsRecentlyFailing + CountOfTestsCurrentlyFailing; }
		}

		public string GetStatusString()
		{
			// Each phrase is empty for a zero count, and a count above one selects the plural verb
			// form.
			var currentlyFailingTestsString = CountOfTestsCurrentlyFailing > 0 ? CountOfTestsCurrentlyFailing + " " + StringHelper.GetSeperatingVerb(CountOfTestsCurrentlyFailing > 1) + " currently failing" : string.Empty;
			var recentlyFailingTestsString = CountOfTestsRecentlyFailing > 0 ? CountOfTestsRecentlyFailing + " " + StringHelper.GetPastTenseSeperatingVerb(CountOfTestsRecentlyFailing > 1) + " currently failing" : string.Empty;

			return currentlyFailingTestsString + recentlyFailingTestsString;
		}

		public bool HasRecentlyFailingTests()
		{
			return CountOfTestsRecentlyFailing > 0;
		}
	}
}
