/*
 * Connects the host's test discovery and execution to NUnit's core runner. Discovery takes one of
 * two paths depending on the kind of reflected assembly: metadata inspection for a wrapped CIL
 * assembly, or a live NUnit runner for a CLR-loaded one. InitialiseFrameworkRuntimeEnvironment
 * must run before RunTests, because it stores the config, timeout and assembly path and loads the
 * static runner and assembly that RunTests reads. RunTests builds a fresh name repository, filter
 * and listener for each run, hands them to the shared runner under a monitor, and afterwards marks
 * selected tests that NUnit never reported as inconclusive.
 */
using nCrunch.Common.IO;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.TestExecution;

using NUnit.Core.Filters;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using WrappedCilAssembly = nCrunch.Compiler.Cil.ReflectionWrapper.WrappedCilAssembly;
using nCrunch.Common.Logging;
using System;
using NUnit.Core;
using ClrAssembly = nCrunch.TestExecution.Reflection.Clr.ClrAssembly;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Compiler;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.TimeoutEnforcement;
using Logger = nCrunch.Common.Logging.Logger;
using TestName = nCrunch.Common.TestName;
using ApartmentState = nCrunch.TestExecution.ApartmentState;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnitFrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment, ITestFrameworkDiscoverer
    {
        private FilePath _testAssemblyPath;
        /// <summary>
        /// Static, so every instance in the process shares one runner; ensureRunnerExists creates
        /// it for the first assembly path it sees, and later calls reuse it whatever path they
        /// pass.
        /// </summary>
        private static SimpleTestRunner _runner;
        private int _defaultTimeout;
        /// <summary>
        /// Also given to the filter as SuiteName, so the root suite of the package always passes
        /// filtering.
        /// </summary>
        private const string _suiteName = "Tests";
        /// <summary>
        /// Static and loaded with the runner; RunTests wraps it so timeout values can be reflected
        /// from the test assembly.
        /// </summary>
        private static Assembly _assembly;
        private TestEnvironmentConfig _environmentConfig;

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> originalReferencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
        {
            var frameworkTests = new List<FrameworkTest>();
            var nameFactory = new TestName.Factory(testComponentUniqueName);
            var warningsWithHintText = new List<WarningWithHintText>();
            var removedWarnings = new List<WarningId>();

            // An assembly of any other kind matches neither branch, and the method returns an
            // empty result.
            if (assembly is WrappedCilAssembly)
            {
                Logger.LogLine("Searching for NUnit tests using optimised metadata analysis");

                var cilInspector = new NUnitCilTestFinder();
                cilInspector.FindFrameworkTestsUsingMetadata((assembly as WrappedCilAssembly).UnderlyingAssembly, frameworkTests, nameFactory);
            }
            else if (assembly is ClrAssembly)
            {
                Logger.LogLine("Searching for NUnit tests using runtime invoke");

                // Runtime discovery needs a loaded runner, so one is created here even if
                // initialisation has not run yet.
                ensureRunnerExists(assembly.FilePath);
                var clrInspector = new NUnitDynamicTestFinder();
                clrInspector.FindFrameworkTestsUsingRuntimeInvoke(
                    (ClrAssembly)assembly, _runner, frameworkTests, nameFactory, warningsWithHintText, removedWarnings);
            }
            
            // Results are gathered into local lists first, then copied into the returned search
            // result.
            var result = new FrameworkTestSearchResult();
            result.FrameworkTests.AddRange(frameworkTests);
            result.WarningsWithHintText.AddRange(warningsWithHintText);
            result.RemovedWarnings.AddRange(removedWarnings);

            return result;
        }

        private void ensureRunnerExists(FilePath testAssemblyPath)
        {
            // Once a runner exists, every later call is a no-op, even with a different assembly
            // path.
            if (_runner != null)
                return;

            // NUnit's extension host has to be initialised before a package can be loaded; the
            // Initialized check stops it being initialised twice.
            if (!CoreExtensions.Host.Initialized)
                CoreExtensions.Host.InitializeService();

            var testPackage = new TestPackage(_suiteName);
            // Namespace suites are nested between the assembly and its fixtures, so filtering has
            // to let those intermediate suites through as well.
            testPackage.Settings.Add("AutoNamespaceSuites", true);
            // Turning off the threaded runner keeps test execution on the thread that calls Run.
            testPackage.Settings.Add("UseThreadedRunner", false);
            testPackage.Assemblies.Add(testAssemblyPath.AbsolutePath);
			_runner = new SimpleTestRunner();
			// A false result from Load means NUnit could not load the package, and the exception
			// names the assembly path.
			if (!_runner.Load(testPackage))
				throw new Exception($"NUnit was unable to load test assembly: {testAssemblyPath}");

			// Loaded separately from NUnit's own load so that RunTests has an Assembly to reflect
			// over for timeouts.
			_assembly = NCrunchAssembly.LoadFrom(testAssemblyPath.AbsolutePath);
		}

		public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
		{
            _environmentConfig = testEnvironmentConfig;
            _defaultTimeout = testEnvironmentConfig.DefaultTimeout;
			_testAssemblyPath = testEnvironmentConfig.TestAssemblyFilePath;
		    // Loading the runner here means RunTests can call it directly without another
		    // existence check.
		    ensureRunnerExists(testEnvironmentConfig.TestAssemblyFilePath);
		}

		public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor messageProcessor)
		{
			// An empty selection returns before any monitor is created or NUnit is called.
			if (!parameters.TestsToRun.Any())
				return;

		    // Chosen once per run: when the selected tests carry NUnit identifiers, the explicit
		    // repository and listener are used; otherwise the implicit ones match tests by name.
		    var useExplicitStrategy = NUnitDynamicTestFinder.TestsToRunAreUsingNUnitIdentifiers(parameters.TestsToRun);

			// Every test receives the same default timeout, because the lambda ignores the test
			// name it is given.
			var monitor = new TestExecutionMonitor(_environmentConfig, parameters.TestsToRun, output, new TimeoutValueReflector(new ClrAssembly(_assembly)), null, messageProcessor, testName => _defaultTimeout);
			
			monitor.PerformMonitoredTestExecution(() =>
			{
				output.PerfTracker.StartTrackingActivity("Prepare instructions for NUnit");

				// Built from the monitor's TestsToRun, so the repository sees the list as the
				// monitor holds it.
				var repository = useExplicitStrategy ? (INUnitTestRepository)new NUnitExplicitTestRepository(monitor.TestsToRun) : new NUnitImplicitTestRepository(monitor.TestsToRun);
				// SuiteName and AssemblyName let the filter always pass the root suite and the
				// assembly node above the selected tests.
				var filter = new NUnitTestFilter(repository) { SuiteName = _suiteName, AssemblyName = _testAssemblyPath.AbsolutePath };
				var listener = useExplicitStrategy ? (NUnitListener)new NUnitExplicitListener(repository, monitor, output, testMapSet, parameters.ConsiderInconclusiveTestsAsPassing) : 
                    new NUnitImplicitListener(repository, monitor, output, testMapSet, parameters.ConsiderInconclusiveTestsAsPassing);

				output.PerfTracker.StopTrackingActivity("Prepare instructions for NUnit", false);

				output.PerfTracker.TrackUnreliableActivity("Invoke NUnit", () =>
				{
                    // Blocks until NUnit has finished; the listener's callbacks update the output
                    // while it runs, and only error-level logging is requested.
                    _runner.Run(listener, filter, false, LoggingThreshold.Error);
                });
			});

			// A selected test still marked NotPerformed was never matched to any NUnit event
			// during the run.
			foreach (var test in parameters.TestsToRun)
			{
				var outputTest = output.GetTestByName(test.TestName);

				// The null check covers selected tests that have no entry in the output.
				if (outputTest != null && outputTest.Result == ExecutedTest.ExecutionResult.NotPerformed)
				{
					outputTest.Result = ExecutedTest.ExecutionResult.Inconclusive;
					outputTest.TraceOutput = "NCrunch was unable to locate this test during NUnit's execution run.  This problem can be caused by tests with names that contain random elements, such as through the use of NUnit's RandomAttribute.  Please ensure your test is named consistently or consider changing your 'Framework utilisation type for NUnit' solution-level configuration setting to 'StaticAnalysis'.";
                }
			}
		}


        public ApartmentState GetDefaultApartmentState()
        {
            // Tests get a multithreaded apartment unless configuration overrides this default.
            return ApartmentState.MTA;
        }
    }
}
