using System;
using System.Linq;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Modules.NUnit2
{
    [Collection("Modules")]
    public class NUnit2ModuleTests
    {
        /// <summary>
        /// NUnit 2's core loads the sample in the task runner: its tree gives the tests (with their NUnit ids, which
        /// select them again for the run), and the listener turns NUnit's events into results and output.
        /// </summary>
        [Fact]
        public void TheSampleTestsAreFoundAndRunInATaskRunnerProcess()
        {
            using (var run = new ModuleTestRun("NUnit", "NUnit2", "NUnit2Sample.dll"))
            {
                var tests = run.Discover().ToDictionary(t => t.TestName.TestNameWithParameters);
                Assert.Equal(new[] { "Fails", "Increments(1,2)", "Increments(2,4)", "Passes", "RunsOnlyWhenAsked" }, tests.Keys.OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(tests["RunsOnlyWhenAsked"].DiscoveryData.IsExplicit);
                Assert.Contains("Slow", tests["Fails"].DiscoveryData.Categories);

                var results = run.Run(tests.Values.Where(t => !t.DiscoveryData.IsExplicit));
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["Passes"].Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["Increments(1,2)"].Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Fail, results["Increments(2,4)"].Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Fail, results["Fails"].Result);
                Assert.Contains("adding up", results["Fails"].TraceOutput);
                Assert.Contains("Expected: 5", results["Fails"].TraceOutput);
                Assert.False(results.ContainsKey("RunsOnlyWhenAsked"));
            }
        }
    }
}
