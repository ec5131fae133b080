/*
 * Hosts MSTest execution inside the test process. InitialiseFrameworkRuntimeEnvironment must be
 * called once, before any run. It stores the config in static fields, picks the MSTest name set
 * from the assemblies in the domain, loads the test assembly and creates the shared intercepting
 * context. RunTests then prepares a deployment workspace, rebuilds the standard context for it,
 * and runs the requested tests under a TestExecutionMonitor that records results in the output.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;

namespace nCrunch.Module.MSTest.Integration
{
	public class MSTestFrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment
	{
		private static int _defaultTimeout;
		private static FilePath _testAssemblyPath;
		private static ReflectedAssembly _testAssembly;
		private static Assembly _assembly;
		private static MSTestNames _names;
		private static MSTestInterceptingContext _testContext;
		private static DirectoryPath _solutionDirectory;
		private static DirectoryPath _runtimeWorkspacePath;
		private static ThreadApartmentState _threadApartmentState;
		private static TestEnvironmentConfig _environmentConfig;

		public const string TestIdMetadataKey = "MSTestId";

		public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
		{
			// A non-null workspace path marks the environment as initialised, so a second call
			// throws.
			if (_runtimeWorkspacePath != null)
				throw new Exception("Framework already initialised");

			_environmentConfig = testEnvironmentConfig;

			_runtimeWorkspacePath = testEnvironmentConfig.RuntimeWorkspacePath;
			// When no solution directory is configured, the test assembly's own directory is used
			// instead.
			_solutionDirectory = testEnvironmentConfig.SolutionDirectory ?? testEnvironmentConfig.TestAssemblyFilePath.Directory;
			_names = MSTestNames.GetNamesUsingReferencedAssemblies(testEnvironmentConfig.AssembliesInDomain);
			_testAssemblyPath = testEnvironmentConfig.TestAssemblyFilePath;
			_defaultTimeout = testEnvironmentConfig.DefaultTimeout;
			_assembly = ExecutionPlatform.LoadAssembly(testEnvironmentConfig.TestAssemblyFilePath);
			_testAssembly = new ClrAssembly(_assembly);
			// Single requires exactly one dynamic proxy and throws for zero or several.
			_testContext = new MSTestInterceptingContext(_names, dynamicProxies.Single());
		}

		public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor messageProcessor)
		{
			string assemblyFileName = _testAssemblyPath.GetExtensionlessFileName();

			// The timeout lambda gives every test the same configured default, whatever its id.
			var monitor = new TestExecutionMonitor(_environmentConfig, parameters.TestsToRun, output, new TimeoutValueReflector(new ClrAssembly(_assembly)), null, messageProcessor, testId => _defaultTimeout);

			MSTestWorkspace workspace = null;

			PerfTracker.TryTrackActivity("Prepare MSTest deployment directory", () =>
			{
				// workspace is assigned inside the tracked activity and used right after it, so it
				// must be set before the context is built.
				workspace = new MSTestWorkspace(_names, _solutionDirectory, _runtimeWorkspacePath, _testAssembly, parameters.TestsToRun.Select(t => t.TestName).ToArray());
			});

			// The root directory is the parent of the working directory: "C:\w\run" plus "\.."
			// resolves to "C:\w".
			_testContext.CreateStandardContext(workspace.TestWorkingDirectory, Path.GetFullPath(workspace.TestWorkingDirectory?.ToString() + @"\.."), parameters.IdeVersion, workspace.FixtureIdsUsingDeploymentItems);

			var listener = new MSTestListener(monitor, output, testMapSet);
			monitor.PerformMonitoredTestExecution(() =>
			{
				// The current directory is set inside the monitored delegate, so relative paths in
				// tests resolve against the runtime directory.
				Directory.SetCurrentDirectory(_testContext.TestRuntimeDirectory);
				var runner = new MSTestRunner(_names, _testAssembly, listener, _testContext, parameters.ConsiderInconclusiveTestsAsPassing);
				runner.RunTests(monitor.TestsToRun, output);
			});
		}

		public ApartmentState GetDefaultApartmentState()
		{
			// Only STA maps to STA; every other stored value gives MTA.
			if (_threadApartmentState == ThreadApartmentState.STA)
				return ApartmentState.STA;

			return ApartmentState.MTA;
		}
	}
}
