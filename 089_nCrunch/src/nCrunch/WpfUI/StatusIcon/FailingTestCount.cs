/*
 * Counts failing tests in the UI data store for the status icon, split into failures whose result
 * is current and those that are out of date. Counting is done once in the constructor, and the
 * results are stored in the public fields. Because the struct exposes those fields, callers can
 * also overwrite them.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.WpfUI.StatusIcon
{
    public struct FailingTestCount
    {
        public int CountOfTestsCurrentlyFailing;
        public int CountOfTestsRecentlyFailing;

        public FailingTestCount(IUIDataStore dataStore)
        {
            int testsCurrentlyFailing = 0;
            int testsRecentlyFailing = 0;

            foreach (var test in dataStore.AllTests)
            {
                if(!test.HasRun || !test.ExecutionOutput.IsFail || test.IsIgnored)
                    continue;

                // A fixture-level failure counts only when every test returned for that fixture
                // has a failing result. A fixture with even one non-failing test adds nothing.
                if (test.TestName.IsFixtureTest)
                {
                    if(!test.TestName.IsFixtureTest)
                        continue;

                    var allFixtureTests = dataStore.GetAllTestsForFixture(test.TestName);
                    if(allFixtureTests.Any(t=>!t.ExecutionOutput.IsFail))
                        continue;
                }

                // Out-of-date failures go to the recent tally and the rest go to the current one.
                if (test.IsOutOfDate.Value)
                    testsRecentlyFailing++;
                else
                    testsCurrentlyFailing++;
            }

            CountOfTestsCurrentlyFailing = testsCurrentlyFailing;
            CountOfTestsRecentlyFailing = testsRecentlyFailing;
        }

        public int CountOfAllFailingTests
        {
            get { return CountOfTestsCurrentlyFailing + CountOfTestsRecentlyFailing; }
        }

        /// <summary>
        /// Built the same way as the build failure string: the current part, then the recent part,
        /// each empty when its count is zero.
        /// </summary>
        public string GetStatusString()
        {
            var currentCountString = CountOfTestsCurrentlyFailing > 0
                                         ? CountOfTestsCurrentlyFailing + " Test" + StringHelper.GetSeperatingVerb(CountOfTestsCurrentlyFailing > 1) + Strings.bt(1451648718)
                                         : string.Empty;

            var recentCountString = CountOfTestsRecentlyFailing > 0
                                        ? CountOfTestsRecentlyFailing + " Test" + StringHelper.GetPastTenseSeperatingVerb(CountOfTestsRecentlyFailing > 1) + Strings.bt(1451648718)
                                        : string.Empty;

            return currentCountString + recentCountString;
        }

        public bool HasRecentlyFailingTests()
        {
            return CountOfTestsRecentlyFailing > 0;
        }
    }
}
