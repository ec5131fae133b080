/*
 * ModuleTestRun builds a sample project with dotnet, loads every framework module from bin/ once
 * per test process, and looks up the requested framework's description. It then prepares the
 * dynamic proxies that framework asks for, launches a .NET 4.8 task runner over IPC, and
 * initialises that runner's test environment for the sample's output. The constructor must finish
 * before anything else is called. Discover asks the task runner for dynamic discovery,
 * DiscoverFromCil reads the tests in this process, and Run sends the given tests to the same task
 * runner. Dispose terminates the task runner and closes its pipe.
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
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.PlatformTypes.DotNetClassic;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.TestManagement;
using nCrunch.TaskRunner;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using Xunit;

namespace nCrunch.Tests.Modules
{
    /// <summary>
    /// A sample project driven through a framework module the way the engine does it: the module is loaded from its
    /// manifest in bin/, its description gives the discoverer and runtime environment, its dynamic proxies are built,
    /// and a net48 task runner launched by DefaultProcessLoader analyses the sample and runs its tests.
    /// </summary>
    internal sealed class ModuleTestRun : IDisposable
    {
        /// <summary>
        /// bin/ is three levels above the test's base directory, and Samples is one level above it.
        /// </summary>
        private static readonly DirectoryPath BinDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin")));
        private static readonly DirectoryPath SamplesDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Samples")));
        /// <summary>
        /// The lock lets concurrent first constructions load modules only once. The descriptions
        /// are then cached in the static field for every later run.
        /// </summary>
        private static readonly object _moduleLock = new object();
        private static FrameworkDescriptionData _frameworks;

        private readonly ExternalProcess _process;
        private readonly ComponentUniqueName _component;
        private readonly IRemoteTaskRunner _taskRunner;
        private readonly FilePath _testAssembly;
        private readonly FilePath[] _assemblies;
        public readonly TestFrameworkDescription Framework;

        public ModuleTestRun(string frameworkName, string sample, string testAssemblyFileName)
        {
            var sampleDirectory = SamplesDirectory.GetDirectory(sample);
            var project = sampleDirectory.GetFiles("*.csproj").Single();
            // The build runs quietly, and the constructor waits for it; a non-zero exit code fails
            // the test before anything is hosted.
            var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{project.AbsolutePath}\" -v q -nologo") { UseShellExecute = false });
            build.WaitForExit();
            Assert.Equal(0, build.ExitCode);
            // Single requires exactly one net4* target folder under bin/Debug.
            var outputDirectory = sampleDirectory.GetDirectory("bin").GetDirectory("Debug").GetDirectories("net4*").Single();
            var testAssembly = _testAssembly = outputDirectory.GetFile(testAssemblyFileName);
            // Every .dll and .exe in the output is treated as part of the test domain and as an
            // original reference.
            var assemblies = _assemblies = outputDirectory.GetFiles("*.dll").Concat(outputDirectory.GetFiles("*.exe")).ToArray();
            _component = new ComponentUniqueName(sample + ".csproj");

            lock (_moduleLock)
            {
                if (_frameworks == null)
                {
                    new ModuleLoader().LoadModules(new[] { BinDirectory });
                    // Each ITestFramework extension found in the loaded modules gets its own
                    // description, keyed by name.
                    _frameworks = new FrameworkDescriptionResolver().GetDescriptionForEachFramework(ModuleExtensionLocator.GetModuleExtensionReferences<ITestFramework>().ToArray());
                }
            }
            Framework = _frameworks.DescriptionsByName[frameworkName];

            // The proxies the framework asks for, generated as the engine's DynamicProxyCache does.
            var platformType = new DotNetClassicPlatformType { FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_8 };
            // A framework instance is created only to ask which proxies it needs for .NET 4.8 and
            // these assemblies.
            var testFramework = (ITestFramework)Activator.CreateInstance(Framework.FrameworkType.ResolvedType);
            // Proxies that produce no proxy assembly file are dropped before being passed to the
            // task runner.
            var proxies = testFramework.GetDynamicProxiesRequired(platformType, assemblies)
                .Select(info => DynamicProxyBuilder.PrepareForType(BinDirectory, outputDirectory.GetDirectory("DynamicProxy"), info)).Where(p => p.ProxyAssemblyFile != null).ToList();

            var loader = new BinProcessLoader();
            // Using the sample's output as the AppDomain base directory lets the runner resolve
            // the sample's own assemblies.
            var parameters = new ProcessLoadParameters(typeof(RemoteTaskRunner)).WithAppDomainBaseDirectory(outputDirectory).WithFrameworkVersion(DotNetClassicFrameworkVersion.Framework_4_8).WithStringCachingAllowed();
            // The same id names both the launched process and its pipe client, which pairs the
            // two.
            var externalProcessId = Guid.NewGuid().ToString("N");
            _process = new ExternalProcess
            {
                ExternalProcessId = externalProcessId,
                LaunchedProcess = loader.LoadProcess(parameters, Process.GetCurrentProcess().Id, "callback", externalProcessId, false),
                PipeClient = loader.CreatePipeClient(new SerializationContract(new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), typeof(RemoteTaskRunner) }, true, false), true, externalProcessId)
            };
            // The process must start before ConnectToProcess can attach to it, and the IPC target
            // is available only after connecting.
            Assert.True(_process.LaunchedProcess.Start());
            loader.ConnectToProcess(_process, parameters, null);
            _taskRunner = (IRemoteTaskRunner)_process.IpcTarget;

            // The framework assemblies are the outputs whose name without extension matches one of
            // the framework's assembly names; for example, MbUnit.dll matches MbUnit. The default
            // test timeout is 60000 ms.
            _taskRunner.InitialiseEnvironmentForFramework(new TestEnvironmentConfig
            {
                TestComponentUniqueName = _component,
                TestAssemblyFilePath = testAssembly,
                AssembliesInDomain = assemblies,
                OriginalReferencedAssemblies = assemblies,
                ExplicitlyReferencedAssembliesInDomain = assemblies,
                ImplicitlyReferencedAssembliesInDomain = new FilePath[0],
                TestFrameworkAssemblies = assemblies.Where(a => Framework.FrameworkAssemblyNames.Any(n => a.HasSameExtensionlessFileName(n.Name))).ToArray(),
                AssembliesExcludedFromAbnormalReferenceResolutionChecking = Framework.AssembliesExcludedFromAbnormalReferenceResolutionChecking,
                AssembliesExcludedFromPreloading = Framework.AssembliesExcludedFromPreloading,
                RuntimeWorkspacePath = outputDirectory,
                SolutionDirectory = sampleDirectory,
                OriginalSolutionFilePath = sampleDirectory.GetFiles("*.sln").FirstOrDefault() ?? project,
                OriginalProjectFilePath = project,
                ReferencedAssembliesStoragePath = outputDirectory.GetFile("ReferencedAssemblies.txt"),
                DefaultTimeout = 60000,
                LogVerbosity = LogVerbosity.Default
            }, proxies);
        }

        /// <summary>
        /// The sample's tests as the framework's dynamic discoverer reports them, fixtures left out.
        /// </summary>
        public List<DiscoveredTest> Discover()
        {
            // The first dynamic-mode discoverer for .NET Framework is used, and it runs inside the
            // task runner.
            var discoverer = Framework.Discoverers.First(d => d.SupportedFrameworkType == PlatformType.DotNetClassic && d.DiscoveryMode == TestDiscoveryMode.Dynamic);
            // If discovery fails, the test fails with the analysis's own failure message.
            var analysis = _taskRunner.AnalyseAssembly(new[] { new DescribedTestFrameworkDiscoverer(Framework, discoverer) }, _component, startSending(new PerfTracker()), TaskLogId.Empty, null);
            Assert.True(analysis.FailureMessage == null, analysis.FailureMessage);
            return analysis.DiscoveredTests.Where(t => !t.TestName.IsFixtureTest).ToList();
        }

        /// <summary>
        /// The sample's tests as the framework's static discoverer reads them from its CIL, where the engine analyses a
        /// build, fixtures left out.
        /// </summary>
        public List<DiscoveredTest> DiscoverFromCil()
        {
            // This uses the first static CIL discoverer for .NET Framework.
            var discoverer = Framework.Discoverers.First(d => d.SupportedFrameworkType == PlatformType.DotNetClassic && d.DiscoveryMode == TestDiscoveryMode.OptimisedStatic);
            // The engine passes a project's resolved references, the framework's among them.
            var references = _assemblies.Concat(new[] { FilePath.FromAbsolutePath(typeof(object).Assembly.Location) }).ToArray();
            // A fresh current PerfTracker is set, and the assembly is loaded and searched inside a
            // CilSession over the references.
            var context = new CilContext();
            PerfTracker.Current = new PerfTracker();
            using (new CilSession(context, references))
                return new TestFinder().FindTestsForFrameworks(new WrappedCilAssembly(CilAssembly.Load(_testAssembly, context)), _testAssembly, references, null,
                    new[] { new DescribedTestFrameworkDiscoverer(Framework, discoverer) }, _component, PlatformType.DotNetClassic, null).DiscoveredTests.Where(t => !t.TestName.IsFixtureTest).ToList();
        }

        /// <summary>
        /// Runs the tests; the outcomes come back keyed by test name, the fixture's under "fixture".
        /// </summary>
        public Dictionary<string, ExecutedTest> Run(IEnumerable<DiscoveredTest> tests)
        {
            // Each discovered test is turned into a pending test that carries its name, class
            // method and framework metadata.
            var pendingTests = tests.Select(t => new PendingTest { TestName = t.TestName, ClassMethod = t.DiscoveryData.ClassMethod, FrameworkMetadata = t.DiscoveryData.FrameworkMetadata }).ToList();
            // The run uses the framework's first .NET Framework runtime environment, with no
            // component execution maps.
            var output = _taskRunner.RunTests(Framework.RuntimeEnvironments.First(e => e.SupportedPlatformType == PlatformType.DotNetClassic),
                new TestExecutionParameters(Framework, new ComponentTestExecutionMap[0], pendingTests, false, false, false, false, IDEVersion.VS2022, startSending(new PerfTracker()), TaskLogId.Empty, null));

            Assert.Empty(output.InternalErrors);
            // ToDictionary throws on a duplicate key, so the names with parameters, such as
            // "Passes", and at most one fixture must all be distinct.
            return output.Tests.ToDictionary(t => t.TestName.IsFixtureTest ? "fixture" : t.TestName.TestNameWithParameters);
        }

        /// <summary>
        /// The same tracker is returned, already tracking the SendInstructionsOverIpc activity.
        /// </summary>
        private static PerfTracker startSending(PerfTracker perfTracker)
        {
            perfTracker.StartTrackingActivity(RemoteTaskRunner.SendInstructionsOverIpc);
            return perfTracker;
        }

        /// <summary>
        /// Hands the task runner the engine's own copy of the IPC target's assembly in bin/, as an installed engine
        /// does, rather than the test runner's shadow copy, whose directory holds nothing else.
        /// </summary>
        private class BinProcessLoader : DefaultProcessLoader
        {
            /// <summary>
            /// The base loader is rooted at the engine's bin/ directory, not at the test runner's
            /// directory.
            /// </summary>
            public BinProcessLoader() : base(BinDirectory)
            {
            }

            protected override FilePath GetTaskEnvironmentAssemblyFilePath(Type ipcTargetType, ProcessLoadParameters parameters) => BinDirectory.GetFile(ipcTargetType.Assembly.GetName().Name + ".dll");
        }

        public void Dispose()
        {
            // The task runner process is terminated before its pipe client is disposed.
            _process.Terminate();
            _process.PipeClient.Dispose();
        }
    }
}
