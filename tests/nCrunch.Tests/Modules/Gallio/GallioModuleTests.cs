using System.Linq;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Modules.Gallio
{
    [Collection("Modules")]
    public class GallioModuleTests
    {
        /// <summary>
        /// Gallio's runtime loads its plug-ins from bin/: MbUnit's assembly makes the sample a Gallio project, and the
        /// tests run in the task runner through the nCrunch.local isolation provider, whose events the listener turns
        /// into results; ignored tests are not reported at all.
        /// </summary>
        [Fact]
        public void TheSampleTestsAreFoundAndRunInATaskRunnerProcess()
        {
            using (var run = new ModuleTestRun("Gallio", "Gallio", "GallioSample.dll"))
            {
                Assert.Contains(run.Framework.FrameworkAssemblyNames, n => n.Name == "MbUnit");

                var tests = run.Discover().ToDictionary(t => t.TestName.TestNameWithParameters);
                Assert.Equal(new[] { "Fails", "Passes" }, tests.Keys.OrderBy(n => n));
                Assert.Contains("Slow", tests["Fails"].DiscoveryData.Categories);

                var results = run.Run(tests.Values);
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["Passes"].Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Fail, results["Fails"].Result);
                Assert.Contains("adding up", results["Fails"].TraceOutput);
                Assert.Contains("Expected Value : 5", results["Fails"].TraceOutput);
            }
        }
    }
}
