using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Gallio.Common.Reflection;
using Gallio.Model;
using Gallio.Model.Filters;
using Gallio.Runner;
using Gallio.Runtime;
using Gallio.Runtime.Hosting;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;

namespace nCrunch.Module.Gallio.Integration
{
    /// <summary>
    /// Adapter between the runner and the Gallio runtime, which is initialised on first use.
    /// InitialiseFrameworkForExecution must run before RunTests: it loads the test assembly.
    /// </summary>
    public class GallioWrapper
    {
        private readonly TestName.Factory _testNameFactory;
        private TestEnvironmentConfig _environmentConfig;
        private FilePath _testAssemblyFilePath;
        private Assembly _testAssembly;
        private int _defaultTimeout;

        public GallioWrapper(TestName.Factory testNameFactory)
        {
            _testNameFactory = testNameFactory;
        }

        public void InitialiseFrameworkForExecution(DirectoryPath solutionDirectory, FilePath testAssemblyPath, int defaultTimeout, TestEnvironmentConfig environmentConfig)
        {
            _environmentConfig = environmentConfig;
            _testAssemblyFilePath = testAssemblyPath;
            _defaultTimeout = defaultTimeout;
            _testAssembly = ExecutionPlatform.LoadAssembly(testAssemblyPath);
        }

        /// <summary>
        /// Gallio's test driver explores the assembly through native reflection; the message sink turns the tests it
        /// reports into framework tests.
        /// </summary>
        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths)
        {
            new GallioInitializer().InitialiseGallioIfNecessary();

            var messageSink = new GallioMessageSink(_testNameFactory, assembly);
            var testDriver = RuntimeAccessor.Instance.Resolve<ITestFrameworkManager>().GetTestDriver(new GallioLogger());
            testDriver.Describe(Reflector.NativeReflectionPolicy, new ICodeElementInfo[] { Reflector.NativeReflectionPolicy.LoadAssemblyFrom(assemblyFilePath.AbsolutePath) }, new TestExplorationOptions(), messageSink);

            var searchResult = new FrameworkTestSearchResult();
            // Distinct drops tests that the sink reports more than once.
            searchResult.FrameworkTests.AddRange(messageSink.DiscoveredTests.Distinct());
            return searchResult;
        }

        /// <summary>
        /// The tests run inside this process through the nCrunch.local runner (the isolation provider of
        /// nCrunch.GallioIntegration), selected by the Gallio ids found at discovery.
        /// </summary>
        public void RunTests(TestTaskOutput output, IList<PendingTest> testsToRun, TestExecutionMapSet testMapSet, bool considerInconclusiveTestsAsPassing, IIpcMessageProcessor messageProcessor)
        {
            new GallioInitializer().InitialiseGallioIfNecessary();

            var runner = TestRunnerUtils.CreateTestRunnerByName(nameof(nCrunch) + ".local");
            var testPackage = new TestPackage();
            testPackage.AddFile(new FileInfo(_testAssemblyFilePath.AbsolutePath));
            // The package runs from the current directory without shadow copying, and the working directory equals
            // the application base.
            testPackage.ShadowCopy = false;
            testPackage.ApplicationBaseDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());
            testPackage.WorkingDirectory = testPackage.ApplicationBaseDirectory;
            testPackage.UseSynchronousMessaging = true;

            // Every test gets the timeout given at initialisation as its fallback.
            var monitor = new TestExecutionMonitor(_environmentConfig, testsToRun, output, new TimeoutValueReflector(new ClrAssembly(_testAssembly)), null, messageProcessor, testName => _defaultTimeout);
            // The listener follows runner.Events from here on; the instance is not kept.
            new GallioListener(monitor, runner.Events, output, testMapSet, new GallioTestNameRepository(testsToRun), considerInconclusiveTestsAsPassing);
            runner.Initialize(new TestRunnerOptions(), new GallioLogger());

            monitor.PerformMonitoredTestExecution(() =>
            {
                // Built from monitor.TestsToRun, so the filter follows the monitor's list when execution starts.
                var filters = monitor.TestsToRun.Select(x => new EqualityFilter<string>(x.FrameworkMetadata[GallioMetadataKeys.TestId])).ToArray();
                var executionOptions = new TestExecutionOptions
                {
                    FilterSet = new FilterSet<ITestDescriptor>(new IdFilter<ITestDescriptor>(new OrFilter<string>(filters))),
                    SingleThreaded = true
                };
                runner.Run(testPackage, new TestExplorationOptions(), executionOptions);
            });
        }

        /// <summary>
        /// The test configuration binds each plug-in assembly of the runtime to the file Gallio loaded it from.
        /// </summary>
        public CustomTestConfig GetCustomConfig()
        {
            new GallioInitializer().InitialiseGallioIfNecessary();

            var hostSetup = new HostSetup();
            foreach (var binding in RuntimeAccessor.Instance.GetAllPluginAssemblyBindings())
            {
                // Only bindings that have a CodeBase are copied into the host configuration.
                if (binding.CodeBase != null)
                    hostSetup.Configuration.AddAssemblyBinding(binding);
            }

            return new CustomTestConfig(hostSetup.Configuration.ToString());
        }
    }
}
