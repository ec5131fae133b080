/*
 * Builds a sample solution with the dotnet CLI, loads the engine's modules from the bin directory,
 * and uses the XUnit framework description they yield to drive a separate task runner process. The
 * process is launched with InstalledProcessLoader and reached over a pipe client; the test then
 * initialises its environment, discovers the sample's tests and runs them. The order matters: the
 * sample must be built before its output directory is used, the modules loaded before frameworks
 * are resolved, and the process connected before its IPC target is cast and called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.TestManagement;
using nCrunch.TaskRunner;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using Xunit;

namespace nCrunch.Tests.XUnit2
{
    public class XUnit2ModuleTests
    {
        /// <summary>
        /// Both paths are resolved from the test's base directory: bin three levels up, and the
        /// sample one level up under Samples.
        /// </summary>
        private static readonly DirectoryPath BinDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin")));
        private static readonly DirectoryPath SampleDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Samples", "Sample")));

        /// <summary>
        /// As the engine joins them: the module is loaded from its manifest in bin/, its framework description names the
        /// discoverer and runtime environment, and a net48 task runner launcher, started by DefaultProcessLoader, finds
        /// the sample's xUnit tests and runs them with their outcomes.
        /// </summary>
        [Fact]
        public void TheSampleTestsAreFoundAndRunInATaskRunnerProcess()
        {
            // Everything below reads the build output, so a non-zero exit code stops the test
            // here.
            var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{SampleDirectory.GetFile("Sample.sln").AbsolutePath}\" -v q -nologo") { UseShellExecute = false });
            build.WaitForExit();
            Assert.Equal(0, build.ExitCode);
            var outputDirectory = SampleDirectory.GetDirectory("Library.Tests").GetDirectory("bin").GetDirectory("Debug").GetDirectory("net48");
            var testAssembly = outputDirectory.GetFile("Library.Tests.dll");
            var component = new ComponentUniqueName("Library.Tests.csproj");

            new ModuleLoader().LoadModules(new[] { BinDirectory });
            // Frameworks are described from the module extensions located after LoadModules, so
            // these two calls must keep this order.
            var frameworks = new FrameworkDescriptionResolver().GetDescriptionForEachFramework(ModuleExtensionLocator.GetModuleExtensionReferences<ITestFramework>().ToArray());
            var xunit = frameworks.DescriptionsByName["XUnit"];
            Assert.Equal("nCrunch.Module.XUnit2.Integration.dll", xunit.RuntimeEnvironments.First().AssemblyFilePath.GetFileName());

            var loader = new InstalledProcessLoader();
            // The runner is hosted on .NET Framework 4.8 with the sample's output as its base
            // directory, which matches the net48 build.
            var parameters = new ProcessLoadParameters(typeof(RemoteTaskRunner)).WithAppDomainBaseDirectory(outputDirectory).WithFrameworkVersion(DotNetClassicFrameworkVersion.Framework_4_8).WithStringCachingAllowed();
            var externalProcessId = Guid.NewGuid().ToString("N");
            var externalProcess = new ExternalProcess
            {
                ExternalProcessId = externalProcessId,
                LaunchedProcess = loader.LoadProcess(parameters, Process.GetCurrentProcess().Id, "callback", externalProcessId, false),
                PipeClient = loader.CreatePipeClient(new SerializationContract(new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), typeof(RemoteTaskRunner) }, true, false), true, externalProcessId)
            };
            try
            {
                Assert.True(externalProcess.LaunchedProcess.Start());
                loader.ConnectToProcess(externalProcess, parameters, null);
                // The runner is taken from IpcTarget only once the process is connected.
                var taskRunner = (IRemoteTaskRunner)externalProcess.IpcTarget;

                var assemblies = outputDirectory.GetFiles("*.dll").ToArray();
                // Every DLL in the output counts as in the domain and as explicitly referenced;
                // only those named xunit.* are treated as framework assemblies.
                taskRunner.InitialiseEnvironmentForFramework(new TestEnvironmentConfig
                {
                    TestComponentUniqueName = component,
                    TestAssemblyFilePath = testAssembly,
                    AssembliesInDomain = assemblies,
                    OriginalReferencedAssemblies = assemblies,
                    ExplicitlyReferencedAssembliesInDomain = assemblies,
                    ImplicitlyReferencedAssembliesInDomain = new FilePath[0],
                    TestFrameworkAssemblies = assemblies.Where(a => a.GetFileName().StartsWith("xunit.")).ToArray(),
                    AssembliesExcludedFromAbnormalReferenceResolutionChecking = xunit.AssembliesExcludedFromAbnormalReferenceResolutionChecking,
                    AssembliesExcludedFromPreloading = xunit.AssembliesExcludedFromPreloading,
                    RuntimeWorkspacePath = outputDirectory,
                    SolutionDirectory = SampleDirectory,
                    OriginalSolutionFilePath = SampleDirectory.GetFile("Sample.sln"),
                    OriginalProjectFilePath = testAssembly,
                    ReferencedAssembliesStoragePath = outputDirectory.GetFile("ReferencedAssemblies.txt"),
                    DefaultTimeout = 60000,
                    LogVerbosity = LogVerbosity.Default
                }, new List<DynamicProxy>());

                // Discovery uses the description's .NET Framework discoverer, and fixture entries
                // are filtered out before the names are compared.
                var analysis = taskRunner.AnalyseAssembly(new[] { new DescribedTestFrameworkDiscoverer(xunit, xunit.Discoverers.First(d => d.SupportedFrameworkType == PlatformType.DotNetClassic)) }, component, startSending(new PerfTracker()), TaskLogId.Empty, null);
                Assert.Null(analysis.FailureMessage);
                var tests = analysis.DiscoveredTests.Where(t => !t.TestName.IsFixtureTest).ToList();
                Assert.Equal(new[] { "AddsANegativeNumber", "AddsTwoNumbers", "FailsOnPurpose" }, tests.Select(t => t.TestName.TestNameWithParameters).OrderBy(n => n));

                // Each discovered test becomes a pending test carrying its discovery data, and
                // these are run in the .NET Framework runtime environment.
                var pendingTests = tests.Select(t => new PendingTest { TestName = t.TestName, ClassMethod = t.DiscoveryData.ClassMethod, FrameworkMetadata = t.DiscoveryData.FrameworkMetadata }).ToList();
                var output = taskRunner.RunTests(xunit.RuntimeEnvironments.First(e => e.SupportedPlatformType == PlatformType.DotNetClassic),
                    new TestExecutionParameters(xunit, new ComponentTestExecutionMap[0], pendingTests, false, false, false, false, IDEVersion.VS2022, startSending(new PerfTracker()), TaskLogId.Empty, null));

                Assert.Empty(output.InternalErrors);
                // All fixture entries share one key, so more than one would make ToDictionary
                // throw.
                var results = output.Tests.ToDictionary(t => t.TestName.IsFixtureTest ? "fixture" : t.TestName.TestNameWithParameters, t => t.Result);
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["AddsTwoNumbers"]);
                Assert.Equal(ExecutedTest.ExecutionResult.Pass, results["AddsANegativeNumber"]);
                Assert.Equal(ExecutedTest.ExecutionResult.Fail, results["FailsOnPurpose"]);
                // The fixture result is expected to fail alongside FailsOnPurpose.
                Assert.Equal(ExecutedTest.ExecutionResult.Fail, results["fixture"]);
                Assert.Contains("Assert.Equal() Failure", output.Tests.Single(t => t.TestName.TestNameWithParameters == "FailsOnPurpose").Exceptions.Single().UnparsedExceptionString);
            }
            finally
            {
                externalProcess.Terminate();
                externalProcess.PipeClient.Dispose();
            }
        }

        /// <summary>
        /// Takes the task assemblies from bin/, as the installed engine does (the test runner shadow-copies its own).
        /// </summary>
        private class InstalledProcessLoader : DefaultProcessLoader
        {
            /// <summary>
            /// The base loader is given bin as its directory.
            /// </summary>
            public InstalledProcessLoader() : base(BinDirectory)
            {
            }

            /// <summary>
            /// Task environment assemblies are resolved in bin as the IPC target type's assembly
            /// name plus .dll, not from the test runner's directory.
            /// </summary>
            protected override FilePath GetTaskEnvironmentAssemblyFilePath(Type ipcTargetType, ProcessLoadParameters parameters) => BinDirectory.GetFile(ipcTargetType.Assembly.GetName().Name + ".dll");
        }

        /// <summary>
        /// Returns the given tracker with the SendInstructionsOverIpc activity already started;
        /// each call site passes in a new tracker.
        /// </summary>
        private static PerfTracker startSending(PerfTracker perfTracker)
        {
            perfTracker.StartTrackingActivity(RemoteTaskRunner.SendInstructionsOverIpc);
            return perfTracker;
        }
    }
}
