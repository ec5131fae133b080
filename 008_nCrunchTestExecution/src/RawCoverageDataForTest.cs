/*
 * Records one test's raw coverage: executed lines as long values and indexes of covered class
 * markers, all fixed at construction.
 */
using nCrunch.Common;

namespace nCrunch.TestExecution
{
    public class RawCoverageDataForTest
    {
        public TestName TestName { get; private set; }
        public long[] ExecutedLines { get; private set; }
        public int[] CoveredClassMarkerIndexes { get; private set; }

        /// <summary>
        /// Both arrays are stored as given, not copied, so later changes by the caller show
        /// through.
        /// </summary>
        public RawCoverageDataForTest(TestName testName, long[] executedLines, int[] coveredClassMarkerIndexes)
        {
            TestName = testName;
            ExecutedLines = executedLines;
            CoveredClassMarkerIndexes = coveredClassMarkerIndexes;
        }
    }
}
