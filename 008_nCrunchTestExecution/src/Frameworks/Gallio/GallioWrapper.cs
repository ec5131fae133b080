/*
 * Drives the Gallio runtime for test discovery, test execution and configuration generation, and
 * each of these initialises the runtime itself first. Discovery asks a test driver to describe the
 * assembly into a ListMessageSink. Execution builds a test package, gives the runner's events to a
 * GallioListener and runs a name filter inside the execution monitor.
 * InitialiseFrameworkForExecution must come before RunTests, which reads the stored path, timeout
 * and loaded assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Gallio;
using Gallio.Runtime.Hosting;
using Gallio.Common.Messaging;
using Gallio.Common.Reflection;
using Gallio.Model;
using Gallio.Model.Filters;
using Gallio.Runner;
using Gallio.Runtime;
using Gallio.Runtime.Logging;
using Gallio.Runtime.ProgressMonitoring;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ListExtensions;
using nCrunch.Common.ReferenceResolving;
using nCrunch.Reflection;
using nCrunch.Reflection.Cecil;

namespace nCrunch.TestExecution.Frameworks.Gallio
{
    public class GallioWrapper
    {
        private int _defaultTimeout;

        private Assembly _testAssembly;
        private FilePath _testAssemblyFilePath;

        public GallioWrapper()
        {
            
        }

        /// <summary>
        /// Stores the values RunTests needs and loads the test assembly into the current domain so
        /// that its name is available for the timeout lookup.
        /// </summary>
        public void InitialiseFrameworkForExecution(DirectoryPath solutionDirectory, FilePath testAssemblyPath, int defaultTimeout)
        {
            _testAssemblyFilePath = testAssemblyPath;
            _defaultTimeout = defaultTimeout;
            _testAssembly = Assembly.LoadFrom(testAssemblyPath.AbsolutePath);
        }

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath,IList<FilePath> referencedAssemblyFilePaths)
        {
            var runtimeInitialiser = new GallioRuntimeInitialiser();
            runtimeInitialiser.Initialise();

            var testDriver = GetTestDriver();

            IReflectionPolicy reflectionPolicy;
            ICodeElementInfo reflectedAssembly;

            // A Cecil-backed assembly is read through a reflection-only loader that is given the
            // Cecil module and the referenced assembly paths; any other assembly uses Gallio's
            // native reflection policy.
            if (assembly is CecilAssembly)
            {
                ReflectionOnlyAssemblyLoader loader = new ReflectionOnlyAssemblyLoader();

                var cecilAssembly = ((CecilAssembly)assembly).UnderlyingAssembly;
                loader.RegisterCecilAssembly(cecilAssembly, assemblyFilePath.AbsolutePath);
                reflectionPolicy = loader.ReflectionPolicy;
                reflectedAssembly = reflectionPolicy.LoadAssemblyFrom(assemblyFilePath.AbsolutePath);
                referencedAssemblyFilePaths.Do(x => loader.AddKnownReferencedAssemblyFilePath(x.AbsolutePath));
            }
            else
            {
                reflectionPolicy = Reflector.NativeReflectionPolicy;
                reflectedAssembly = Reflector.NativeReflectionPolicy.LoadAssemblyFrom(assemblyFilePath.AbsolutePath);
            }

            var messageSink = new ListMessageSink();
            testDriver.Describe(reflectionPolicy, new[] { reflectedAssembly }, new TestExplorationOptions(), messageSink, new GallioProgressMonitor());

            var searchResult = new FrameworkTestSearchResult();
            // Distinct drops duplicate tests reported by the sink before they are added to the
            // result.
            searchResult.FrameworkTests.AddRange(messageSink.GetFrameworkTests().Distinct());
            return searchResult;
        }

        private ITestDriver GetTestDriver()
        {
            var gallioLogger = new GallioLogger();
            // The selector's filter accepts every framework, and strict fallback mode is handed to
            // Gallio's framework manager.
            var selector = new TestFrameworkSelector
                               {
                                   Filter = x => true,
                                   FallbackMode = TestFrameworkFallbackMode.Strict
                               };

            var manager = RuntimeAccessor.ServiceLocator.Resolve<ITestFrameworkManager>();
            return manager.GetTestDriver(selector, gallioLogger);
        }

        public void RunTests(TestOutput output, IList<PendingTest> testsToRun, TestExecutionMapSet testMapSet, bool considerInconclusiveTestsAsPassing)
        {
            var runtimeInitialiser = new GallioRuntimeInitialiser();
            runtimeInitialiser.Initialise();

            var runner = TestRunnerUtils.CreateTestRunnerByName(nameof(nCrunch) + ".local");
            var testPackage = new TestPackage();
            // The assembly path is added upper-cased. Shadow copying is off, the current directory
            // serves as both application base and working directory, and messaging is synchronous.
            testPackage.AddFile(new FileInfo(StandardizePath(_testAssemblyFilePath)));
            testPackage.ShadowCopy = false;
            testPackage.ApplicationBaseDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());
            testPackage.WorkingDirectory = testPackage.ApplicationBaseDirectory;
            testPackage.UseSynchronousMessaging = true;

            var runnerOptions = new TestRunnerOptions();
            var explorationOptions = new TestExplorationOptions();

            // Maps each pending test's TestName metadata value to its TestId for the listener;
            // when two tests share a name, the later one wins.
            var frameworkTestKeyToNCrunchTestId = new Dictionary<string, TestId>();

            foreach (var pendingTest in testsToRun)
            {
                var frameworkKey = pendingTest.FrameworkMetadata[ReservedMetadataValueNames.TestName];
                frameworkTestKeyToNCrunchTestId[frameworkKey] = pendingTest.TestId;
            }

            // Every test gets the same default timeout from this lambda, and the reflector is
            // given the loaded test assembly's simple name.
            var monitor = new TestExecutionMonitor(testsToRun, output, new TimeoutValueReflector(_testAssembly.GetName().Name, false), x =>_defaultTimeout);
            // The listener is created before Initialize and Run and is given runner.Events; no
            // reference to it is kept here.
            new GallioListener(monitor, runner.Events, output, testMapSet, frameworkTestKeyToNCrunchTestId, considerInconclusiveTestsAsPassing);

            runner.Initialize(runnerOptions, new GallioLogger(), new GallioProgressMonitor());

            monitor.PerformMonitoredTestExecution(() =>
                {
                    // Built from monitor.TestsToRun at the moment the monitored execution starts:
                    // an OR of exact matches on each test's TestName, so only those tests run, on
                    // a single thread.
                    var filters = monitor.TestsToRun.Select(x => new EqualityFilter<string>(x.FrameworkMetadata[ReservedMetadataValueNames.TestName])).ToArray();
                    var idFilter = new IdFilter<ITestDescriptor>(new OrFilter<string>(filters));
                    var filterSet = new FilterSet<ITestDescriptor>(idFilter);

                    var executionOptions = new TestExecutionOptions
                                               {
                                                   FilterSet = filterSet,
                                                   SingleThreaded = true
                                               };
                    runner.Run(testPackage, explorationOptions, executionOptions, new GallioProgressMonitor());
                });
        }

        public CustomTestConfig GetCustomConfig()
        {
            var runtimeInitialiser = new GallioRuntimeInitialiser();
            runtimeInitialiser.Initialise();

            var hostSetup = new HostSetup();
            // Only bindings that carry a CodeBase are added to the host configuration.
            foreach (var binding in RuntimeAccessor.Instance.GetAllPluginAssemblyBindings())
            {
                if (binding.CodeBase != null)
                    hostSetup.Configuration.AddAssemblyBinding(binding);
            }

            var configContents = hostSetup.Configuration.ToString();
            // The generated text is rewritten by wtf before it is wrapped in CustomTestConfig.
            wtf(hostSetup, ref configContents);
            return new CustomTestConfig(configContents);
        }

        /// <summary>
        /// Takes the version of the assembly that defines HostSetup and replaces every v99.99 in
        /// the text with it. It then puts a self-closing version element with that name directly
        /// before each opening version element of the same name.
        /// </summary>
        private void wtf(HostSetup builder, ref string configContents)
        {
            var versionpara = builder.GetType().Assembly.GetName().Version.ToString();
            var broken2 = "<version name=\"" + versionpara + "\">";
            var fixed1 = "<version name=\"" + versionpara + "\"/>";
            configContents = configContents.Replace("v99.99", versionpara);
            configContents = configContents.Replace(broken2, fixed1 + broken2);
        }

        private string StandardizePath(FilePath filePath)
        {
            // Upper-cases the whole path text, so c:\src\t.dll becomes C:\SRC\T.DLL.
            return filePath.ToString().ToUpper();
        }
    }
}
