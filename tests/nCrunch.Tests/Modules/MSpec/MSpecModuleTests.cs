/*
 * This test builds and hosts the MSpec sample through ModuleTestRun, but runs the CIL discovery
 * itself, in this process, using the framework's OptimisedStatic discoverer. The specifications
 * found that way are then run in the task runner, and their outcomes are checked, along with the
 * fixture's.
 */
using System;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Modules.MSpec
{
    [Collection("Modules")]
    public class MSpecModuleTests
    {
        /// <summary>
        /// MSpec's specifications are read from the sample's CIL (its only discoverer, run where the engine analyses a
        /// build), then run in the task runner by Machine.Specifications' runner, which reports to the module's
        /// listener through the generated proxy of ISpecificationRunListener.
        /// </summary>
        [Fact]
        public void TheSpecificationsAreReadFromCilAndRunInATaskRunnerProcess()
        {
            using (var run = new ModuleTestRun("MSpec", "MSpec", "MSpecSample.dll"))
            {
                // This path to the sample's net48 output is derived from the test's base
                // directory, the same way ModuleTestRun finds the Samples folder.
                var testAssembly = FilePath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Samples", "MSpec", "bin", "Debug", "net48", "MSpecSample.dll")));
                // Every assembly beside the sample is passed as a reference, including the stub
                // Machine.Specifications.dll.
                var references = testAssembly.Directory.GetFiles("*.dll");
                // Single asserts that the module offers exactly one OptimisedStatic discoverer.
                var discoverer = run.Framework.Discoverers.Single(d => d.DiscoveryMode == TestDiscoveryMode.OptimisedStatic);
                var context = new CilContext();
                TestFinderDiscoveryResult discovery;
                // A fresh current PerfTracker is set before the finder runs.
                PerfTracker.Current = new PerfTracker();
                // The assembly is loaded and searched inside the CilSession over these references.
                using (new CilSession(context, references))
                    discovery = new TestFinder().FindTestsForFrameworks(new WrappedCilAssembly(CilAssembly.Load(testAssembly, context)), testAssembly, references, null,
                        new[] { new DescribedTestFrameworkDiscoverer(run.Framework, discoverer) }, new ComponentUniqueName("MSpec.csproj"), PlatformType.DotNetClassic, null);

                // Fixtures are left out of the name check, but running the specifications still
                // reports the context's own result under the key "fixture".
                var tests = discovery.DiscoveredTests.Where(t => !t.TestName.IsFixtureTest).ToList();
                Assert.Equal(new[] { "MSpecSample.when_adding_two_and_two.should_give_five", "MSpecSample.when_adding_two_and_two.should_give_four" }, tests.Select(t => t.TestName.FullName).OrderBy(n => n));
                Assert.All(tests, t => Assert.Contains("Arithmetic", t.DiscoveryData.Categories));

                var results = run.Run(tests);
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["should_give_four"].Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Fail, results["should_give_five"].Result);
                Assert.Contains("Should be [5] but is [4]", results["should_give_five"].TraceOutput);
                // The context fails because one of its specifications fails.
                Assert.Equal(ExecutedTest.ExecutionResult.Fail, results["fixture"].Result);
            }
        }
    }
}
