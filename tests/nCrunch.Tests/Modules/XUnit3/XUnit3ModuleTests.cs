/*
 * Discovers and runs XUnit3Sample.exe through the xunit.v3 module, checking names, traits and
 * results; every discovered test is passed to the run.
 */
using System.Linq;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Modules.XUnit3
{
    [Collection("Modules")]
    public class XUnit3ModuleTests
    {
        /// <summary>
        /// xunit.v3 is driven by reflection: theory rows are named by their arguments and traits become categories.
        /// </summary>
        [Fact]
        public void TheSampleTestsAreFoundAndRunInATaskRunnerProcess()
        {
            using (var run = new ModuleTestRun("XUnit3", "XUnit3", "XUnit3Sample.exe"))
            {
                var tests = run.Discover();
                // Theory rows carry parameter names with their values, so InlineData(1, 2) becomes
                // "Increments(value: 1, expected: 2)".
                Assert.Equal(new[] { "Fails", "Increments(value: 1, expected: 2)", "Increments(value: 2, expected: 3)", "Passes" }, tests.Select(t => t.TestName.TestNameWithParameters).OrderBy(n => n));
                // The Category trait gives its bare value "Fast", while the Owner trait shows as
                // key=value.
                Assert.Equal(new[] { "Fast", "Owner=Sam" }, tests.Single(t => t.TestName.TestNameWithParameters == "Passes").DiscoveryData.Categories.OrderBy(c => c));

                var results = run.Run(tests);
                Assert.Equal(new[] { "Fails" }, results.Where(r => r.Key != "fixture" && r.Value.Result == ExecutedTest.ExecutionResult.Fail).Select(r => r.Key));
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["Increments(value: 2, expected: 3)"].Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["Passes"].Result);
            }
        }
    }
}
