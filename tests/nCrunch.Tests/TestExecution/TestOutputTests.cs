/*
 * Checks two parts of test output: how merging one task's output into another keeps results, and
 * that execution map line compression round-trips.
 */
using nCrunch.Common;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using Xunit;

namespace nCrunch.Tests.TestExecution
{
    public class TestOutputTests
    {
        /// <summary>
        /// A later Unknown leaves the earlier Pass in place, as the test was not yet reported
        /// there, while a later Fail or Inconclusive replaces it.
        /// </summary>
        [Theory]
        [InlineData(ExecutedTest.ExecutionResult.Unknown, ExecutedTest.ExecutionResult.Pass)]
        [InlineData(ExecutedTest.ExecutionResult.Fail, ExecutedTest.ExecutionResult.Fail)]
        [InlineData(ExecutedTest.ExecutionResult.Inconclusive, ExecutedTest.ExecutionResult.Inconclusive)]
        public void MergedOutputKeepsEarlierResultsForTestsNotYetReported(ExecutedTest.ExecutionResult laterResult, ExecutedTest.ExecutionResult expected)
        {
            var name = new TestName.Factory(new ComponentUniqueName("P.csproj")).CreateTestName("Ns.Fixture", "Test");
            var pending = new[] { new PendingTest { TestName = name, ClassMethod = ClassMethodSignature.CreateForMethod("Ns.Fixture", "Test", new string[0]) } };
            // Both outputs start from the same pending test and empty execution maps, so only the
            // result differs between them.
            var earlier = new TestTaskOutput(pending, new PerfTracker()) { ComponentTestExecutionMaps = new ComponentTestExecutionMap[0] };
            var later = new TestTaskOutput(pending, new PerfTracker()) { ComponentTestExecutionMaps = new ComponentTestExecutionMap[0] };
            earlier.GetTestByName(name).Result = ExecutedTest.ExecutionResult.Pass;
            later.GetTestByName(name).Result = laterResult;

            earlier.MergeDataFrom(later);

            Assert.Equal(expected, earlier.GetTestByName(name).Result);
        }

        [Fact]
        public void LineCompressionKeepsLinesThatRepeatThePriorStart()
        {
            var zeroStart = new[] { 0L };
            // Each value packs one number in the high 32 bits and another in the low bits, e.g.
            // (6L << 32) | 9; the first two repeat the same start.
            var repeatedStarts = new[] { 5L << 32, 5L << 32, (6L << 32) | 9 };

            Assert.Equal(zeroStart, ExecutionMapLineCompressor.DecompressLines(ExecutionMapLineCompressor.CompressLines(zeroStart)));
            Assert.Equal(repeatedStarts, ExecutionMapLineCompressor.DecompressLines(ExecutionMapLineCompressor.CompressLines(repeatedStarts)));
        }
    }
}
