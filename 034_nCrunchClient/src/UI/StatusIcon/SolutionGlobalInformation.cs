/*
 * Builds the test-result summary shown in the status display. StatusTestCounts makes one pass over
 * the data store's tests and puts each counted test into failing, passing or not run. Failing and
 * passing are each split into recently (result out of date) and currently (result up to date). The
 * struct holds only these counts, and GetStatusString and TestResultsSummariser turn them into
 * text.
 */
using System;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.Client.UI.EngineState
{
    [Serializable]
    public struct StatusTestCounts
    {
        public int CountOfTestsCurrentlyFailing;
        public int CountOfTestsRecentlyFailing;
        public int CountOfTestsCurrentlyPassing;
        public int CountOfTestsRecentlyPassing;
        public int CountOfTestsNotRun;

        public StatusTestCounts(IModelDataStore dataStore)
        {
            // Counts build up in locals and are copied to the fields at the end, since a struct
            // constructor cannot read its own fields through this until all of them are assigned.
            var countOfTestsCurrentlyFailing = 0;
            var countOfTestsRecentlyFailing = 0;
            var countOfTestsCurrentlyPassing = 0;
            var countOfTestsRecentlyPassing = 0;
            var countOfTestsNotRun = 0;

            foreach (var test in dataStore.AllTests)
            {
                // Ignored tests are left out of every count.
                if (test.IsIgnored)
                    continue;

                // A test that has run but neither failed nor passed is not counted anywhere.
                if (test.HasRun)
                {
                    // A failed fixture test is dropped when any test in its fixture is ignored.
                    // Otherwise failed fixture tests count as failures, although passed fixture
                    // tests are never counted.
                    if (test.ExecutionOutput.IsFail && !(test.TestName.IsFixtureTest && dataStore.GetAllTestsForFixture(test.TestName).Any(t => t.IsIgnored)))
                    {
                        if (test.IsOutOfDate.Value)
                            countOfTestsRecentlyFailing++;
                        else
                            countOfTestsCurrentlyFailing++;
                    }
                    else if (test.ExecutionOutput.IsPass && !test.TestName.IsFixtureTest)
                    {
                        if (test.IsOutOfDate.Value)
                            countOfTestsRecentlyPassing++;
                        else
                            countOfTestsCurrentlyPassing++;
                    }
                }
                else
                {
                    // Fixture tests that have not run are not counted, so CountOfTestsNotRun
                    // covers only ordinary tests.
                    if (!test.TestName.IsFixtureTest)
                        countOfTestsNotRun++;
                }
            }

            CountOfTestsCurrentlyFailing = countOfTestsCurrentlyFailing;
            CountOfTestsRecentlyFailing = countOfTestsRecentlyFailing;
            CountOfTestsCurrentlyPassing = countOfTestsCurrentlyPassing;
            CountOfTestsRecentlyPassing = countOfTestsRecentlyPassing;
            CountOfTestsNotRun = countOfTestsNotRun;
        }

        /// <summary>
        /// This sum is what callers would pass to TestResultsSummariser.GetTestResultsFailureNote.
        /// </summary>
        public int CountOfAllFailingTests
        {
            get { return CountOfTestsCurrentlyFailing + CountOfTestsRecentlyFailing; }
        }

        public int CountOfAllPassingTests
        {
            get { return CountOfTestsCurrentlyPassing + CountOfTestsRecentlyPassing; }
        }

        public string GetStatusString()
        {
            // Returns null when both counts are zero. With 2 current and 1 recent failure the
            // parts are joined as "2 ... currently failing, 1 ... recently failing".
            var currentlyFailing = CountOfTestsCurrentlyFailing > 0 ? CountOfTestsCurrentlyFailing + " " + StringHelper.GetSeperatingVerb(CountOfTestsCurrentlyFailing > 1) + " currently failing" : null;
            var recentlyFailing = CountOfTestsRecentlyFailing > 0 ? CountOfTestsRecentlyFailing + " " + StringHelper.GetPastTenseSeperatingVerb(CountOfTestsRecentlyFailing > 1) + " recently failing" : null;

            if (currentlyFailing == null)
                return recentlyFailing;

            if (recentlyFailing == null)
                return currentlyFailing;

            return currentlyFailing + ", " + recentlyFailing;
        }

        public bool HasRecentlyFailingTests()
        {
            return CountOfTestsRecentlyFailing > 0;
        }
    }

    public static class TestResultsSummariser
    {
        /// <summary>
        /// 0 gives "No Failing Tests". For larger counts the number is prefixed and PluraliseWhere
        /// is asked to pluralise only when the count is above one, so 1 stays singular.
        /// </summary>
        public static string GetTestResultsFailureNote(int countOfAllFailingTests)
        {
            if (countOfAllFailingTests == 0)
                return "No Failing Tests";

            return countOfAllFailingTests + " Failing Test".PluraliseWhere(countOfAllFailingTests > 1);
        }

        /// <summary>
        /// Both forms are spelled out: 0 gives "No Passing Tests", 1 gives "1 Passing Test" and 5
        /// gives "5 Passing Tests".
        /// </summary>
        public static string GetTestResultsPassingNote(int countOfAllPassingTests)
        {
            if (countOfAllPassingTests == 0)
                return "No Passing Tests";

            if (countOfAllPassingTests > 1)
                return countOfAllPassingTests + " Passing Tests";

            return "1 Passing Test";
        }
    }
}
