/*
 * Loads NUnit3Sample.dll through the NUnit 3 module, checks what discovery reports, then runs
 * every test that is not explicit and checks the results, which are keyed by name with parameters.
 */
using System.Linq;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Modules.NUnit3
{
    [Collection("Modules")]
    public class NUnit3ModuleTests
    {
        /// <summary>
        /// NUnit's own exploration names the test cases; an ignored test is left out and an explicit one is marked.
        /// </summary>
        [Fact]
        public void TheSampleTestsAreFoundAndRunInATaskRunnerProcess()
        {
            using (var run = new ModuleTestRun("NUnit3", "NUnit3", "NUnit3Sample.dll"))
            {
                var tests = run.Discover().ToDictionary(t => t.TestName.TestNameWithParameters);
                // Ignored is absent from the expected names, so an ignored test is not reported at
                // all.
                Assert.Equal(new[] { "Fails", "Increments(1,2)", "Increments(2,3)", "Passes", "RunsOnlyWhenAsked" }, tests.Keys.OrderBy(n => n));
                Assert.Equal(new[] { "RunsOnlyWhenAsked" }, tests.Values.Where(t => t.DiscoveryData.IsExplicit).Select(t => t.TestName.TestNameWithParameters));
                Assert.Equal(new[] { "Fast" }, tests["Passes"].DiscoveryData.Categories);

                var results = run.Run(tests.Values.Where(t => !t.DiscoveryData.IsExplicit));
                // Any entry keyed "fixture" is left out, leaving Fails as the one failure: it
                // expects 5 from 2 + 2.
                Assert.Equal(new[] { "Fails" }, results.Where(r => r.Key != "fixture" && r.Value.Result == ExecutedTest.ExecutionResult.Fail).Select(r => r.Key));
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["Increments(2,3)"].Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["Passes"].Result);
            }
        }
    }
}
