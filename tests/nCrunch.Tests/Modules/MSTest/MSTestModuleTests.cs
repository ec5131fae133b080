using System.Linq;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Modules.MSTest
{
    [Collection("Modules")]
    public class MSTestModuleTests
    {
        /// <summary>
        /// The dynamic discoverer reports each data row as a test of its own, as the CIL one does; ExpectedException turns
        /// the throw into a pass.
        /// </summary>
        [Fact]
        public void TheSampleTestsAreFoundAndRunInATaskRunnerProcess()
        {
            using (var run = new ModuleTestRun("MSTest", "MSTest", "MSTestSample.dll"))
            {
                var tests = run.Discover();
                Assert.Equal(new[] { "Fails", "Increments (1, 2)", "Increments (2, 3)", "Passes", "Throws" }, tests.Select(t => t.DiscoveryData.ShortDisplayName).OrderBy(n => n));
                Assert.Equal(new[] { "Fast", "Owner=Sam" }, tests.Single(t => t.TestName.TestNameWithParameters == "Passes").DiscoveryData.Categories.OrderBy(c => c));

                var results = run.Run(tests);
                Assert.Equal(new[] { "Fails" }, results.Where(r => r.Key != "fixture" && r.Value.Result == ExecutedTest.ExecutionResult.Fail).Select(r => r.Key));
                Assert.Equal(4, results.Count(r => r.Key != "fixture" && r.Value.Result == ExecutedTest.ExecutionResult.Pass));

                // Static analysis (the module's default) reads the same tests from CIL, and they run the same way.
                var cilTests = run.DiscoverFromCil();
                Assert.Equal(tests.Select(t => t.TestName).OrderBy(n => n.FullName), cilTests.Select(t => t.TestName).OrderBy(n => n.FullName));
                Assert.Equal(results.Select(r => (r.Key, r.Value.Result)).OrderBy(r => r.Key), run.Run(cilTests).Select(r => (r.Key, r.Value.Result)).OrderBy(r => r.Key));
            }
        }
    }
}
