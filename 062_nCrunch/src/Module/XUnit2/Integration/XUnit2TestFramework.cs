/*
 * Connects the host's test framework interface to xUnit v2 for both test discovery and test
 * execution. One xUnit framework proxy is created lazily on first use and then reused. A shared
 * message sink adapter is pointed at a discovery sink during discovery and at a listener during a
 * run, so xUnit's messages reach whichever consumer is current. Discovery wraps a Cecil or CLR
 * reflected assembly, runs the xUnit discoverer and returns the tests it reports. Execution needs
 * InitialiseFrameworkForExecution to have stored the environment config first. It then rebuilds
 * xUnit test cases from the pending tests and runs them under a timeout monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common.Containers;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Module.XUnit2.Integration.MetadataTypes;
using nCrunch.Reflection;
using nCrunch.Reflection.Cecil;
using nCrunch.Reflection.Clr;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Frameworks.XUnit2;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace nCrunch.Module.XUnit2.Integration
{
	public class XUnit2TestFramework : nCrunch.TestExecution.ITestFramework, IModuleExtension
	{
		/// <summary>
		/// Built from the assembly info passed on the first call to GetTestFramework; later calls
		/// reuse this proxy whatever assembly they pass.
		/// </summary>
		private Xunit.Abstractions.ITestFramework _testFramework;
		private TestEnvironmentConfig _testEnvironmentConfig;
		/// <summary>
		/// Forwards xUnit messages to its current MessageSink, so that property must be assigned
		/// before each discovery or run starts.
		/// </summary>
		private XUnitMessageSinkAdapter _messageSink = new XUnitMessageSinkAdapter();

		private Xunit.Abstractions.ITestFramework GetTestFramework(IAssemblyInfo assemblyInfo)
		{
			if (_testFramework == null)
				_testFramework = new TestFrameworkProxy(assemblyInfo, new NullSourceInformationProvider(), _messageSink);

			return _testFramework;
		}

		public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName)
		{
			// Cecil assemblies get an adapter; any other kind goes through the ClrAssembly cast
			// below, which throws InvalidCastException for other ReflectedAssembly types.
			var isCecilAssembly = assembly is CecilAssembly;

			IAssemblyInfo assemblyInfo = isCecilAssembly
				? (IAssemblyInfo) new XUnitAssemblyInfo(assembly)
				: resolveXUnitReflectionAssemblyInfo(assembly);

			var testFramework = GetTestFramework(assemblyInfo);

			ITestFrameworkDiscoverer discoverer = null;
			// The discoverer is assigned inside the lambda and used after it, so this tracked call
			// must complete before discovery begins.
			PerfTracker.TryTrackActivity("Resolve Xunit test discoverer", () => discoverer = testFramework.GetDiscoverer(assemblyInfo));

			var discoveryMessageSink = new XUnitDiscoveryMessageSink(new TestName.Factory(testComponentUniqueName), discoverer, isCecilAssembly);
			// Discovery messages reach this sink only because the adapter is redirected before
			// Find is called.
			_messageSink.MessageSink = discoveryMessageSink;

			PerfTracker.TryTrackActivity("Invoke Xunit test discovery", () =>
			{
				discoverer.Find(false, _messageSink, new XUnitTestFrameworkOptions());
				// Blocks until the sink signals discovery is finished, so DiscoveredTests is
				// complete when it is read below.
				_messageSink.MessageSink.WaitUntilComplete();
			});

			if (discoveryMessageSink.DiscoveredTests.Any() == false)
			{
				// Zero discovered tests combined with a reference to a file named xunit2 (any
				// extension) is reported as the unsupported alpha release rather than as an empty
				// result.
				if (referencedAssemblyFilePaths.Any(r => r.HasSameExtensionlessFileName("xunit2")))
					throw new Exception("NCrunch does not support the alpha release of xunit V2.  To use NCrunch with xunit V2, please update your version of xunit to the beta or later.");
			}

			// Any warning fails the whole search, with all warnings joined by CRLF into one
			// message; tests found alongside them are discarded.
			if (discoveryMessageSink.Warnings.Any())
				throw new Exception(discoveryMessageSink.Warnings.JoinAsStrings("\r\n"));

			var frameworkSearchResult = new FrameworkTestSearchResult();
			frameworkSearchResult.FrameworkTests.AddRange(discoveryMessageSink.DiscoveredTests);
			return frameworkSearchResult;
		}

		private IAssemblyInfo resolveXUnitReflectionAssemblyInfo(ReflectedAssembly assembly) => new ReflectionAssemblyInfo(((ClrAssembly)assembly).UnderlyingAssembly);

		public void InitialiseFrameworkForExecution(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
		{
			_testEnvironmentConfig = testEnvironmentConfig;
		}

		public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters)
		{
			var testCases = new List<ITestCase>();
			// Reads _testEnvironmentConfig, so InitialiseFrameworkForExecution must run before
			// RunTests.
			var testAssemblyInfo = new ReflectionAssemblyInfo(_testEnvironmentConfig.TestAssemblyFilePath.AbsolutePath);

			// The config file path is optional; when absent, null is passed as the configuration
			// file.
			var testAssembly = new TestAssembly(testAssemblyInfo, _testEnvironmentConfig.ConfigFilePath?.AbsolutePath);

			// The timeout callback ignores the test id, so every test gets the same default
			// timeout.
			var monitor = new TestExecutionMonitor(parameters.TestsToRun.ToList(), output, new TimeoutValueReflector(testAssemblyInfo.Assembly.GetName().Name, false), new AbortingTestTimeoutEnforcer(), (testId) => _testEnvironmentConfig.DefaultTimeout);

			var testFramework = GetTestFramework(testAssemblyInfo);

			// The executor is located only by the assembly's CodeBase path.
			var executor = testFramework.GetExecutor(new AssemblyName { CodeBase = _testEnvironmentConfig.TestAssemblyFilePath.AbsolutePath });

			var testNameRepository = new XUnitTestNameRepository(parameters.TestsToRun);

			monitor.PerformMonitoredTestExecution(() =>
			{
				var listener = new XUnitListener(monitor, output, testMapSet, testNameRepository, parameters.ConsiderInconclusiveTestsAsPassing);
				// The listener is installed before test cases are built because inferred
				// constructors receive it as their message sink.
				_messageSink.MessageSink = listener;

				// Uses the monitor's TestsToRun, which PerformMonitoredTestExecution may have
				// adjusted, rather than the original parameter list.
				PerfTracker.TryTrackActivity("Identify test cases to run", () => identifyTestCasesToRun(monitor.TestsToRun, testAssembly, testCases, testNameRepository, listener, executor, output));

				PerfTracker.TryTrackUnreliableActivity("Invoke Xunit", () =>
				{
					executor.RunTests(testCases, listener, new XUnitTestFrameworkOptions());
					listener.WaitUntilComplete();
				});
			});
		}

		/// <summary>
		/// Clears and refills testCases, grouping tests by fixture name so each fixture's type is
		/// resolved once and its tests share one TestCollection. A test whose method cannot be
		/// matched is skipped without error. Each case that is built is registered with its test
		/// name so results can be mapped back.
		/// </summary>
		private void identifyTestCasesToRun(IList<PendingTest> testsToRun, TestAssembly testAssembly, List<ITestCase> testCases, XUnitTestNameRepository testNameRepository, XUnitListener listener, ITestFrameworkExecutor executor, TestTaskOutput output)
		{
			testCases.Clear();

			foreach (var distinctTestFixtures in testsToRun.GroupBy(t => t.TestName.TestFixtureName))
			{
				TestCollection testCollection = null;
				ITypeInfo fixtureTypeInfo = null;

				foreach (var testToRun in distinctTestFixtures)
				{
					if (fixtureTypeInfo is null)
					{
						// The type comes from the first test in the group, assuming every test
						// sharing a fixture name also shares its class name.
						fixtureTypeInfo = testAssembly.Assembly.GetType(testToRun.ClassMethod.ClassNameWithNamespace);
						testCollection = new TestCollection(testAssembly, null, "Test collection for " + testToRun.ClassMethod.ClassNameWithNamespace);
					}

					var argumentData = new TestCaseArgumentData(testToRun.FrameworkMetadata);
					var testMethodInfo = findBestMatchingMethod(fixtureTypeInfo, testToRun.ClassMethod.MethodName, argumentData.Arguments);

					if (testMethodInfo != null)
					{
						// Each test gets its own TestClass, while the collection is shared per
						// fixture.
						var testClass = new TestClass(testCollection, fixtureTypeInfo);
						var testMethod = new TestMethod(testClass, testMethodInfo);

						var serializedTestData = testToRun.FrameworkMetadata.TryGet("SerializedTestData");

						ITestCase xunitTestCase;

						// Serialized data from discovery is preferred and round-tripped through
						// the executor; construction from metadata is the fallback.
						if (serializedTestData.IsEmptyOrNull() == false)
							xunitTestCase = executor.Deserialize(serializedTestData);
						else
							xunitTestCase = createTestCaseUsingInferredConstructor(listener, testToRun, testMethod, argumentData);

						testCases.Add(xunitTestCase);
						testNameRepository.AddTestName(xunitTestCase, testToRun.TestName);
					}
				}
			}
		}

		/// <summary>
		/// Instantiates the class named in the TestCaseClassName metadata by reflection. The
		/// three-parameter (sink, display, method) constructor is tried first. Failing that, the
		/// four-parameter form is used, which also receives the argument array. A missing type or
		/// neither constructor throws.
		/// </summary>
		private ITestCase createTestCaseUsingInferredConstructor(XUnitListener listener, PendingTest testToRun, TestMethod testMethod, TestCaseArgumentData argumentData)
		{
			ITestCase testCase;

			var testCaseClassName = testToRun.FrameworkMetadata["TestCaseClassName"];

			// Type.GetType only searches the calling assembly and mscorlib unless the name is
			// assembly-qualified.
			var type = System.Type.GetType(testCaseClassName);

			if (type == null)
				throw new Exception("Unable to locate the test case class: " + testCaseClassName);

			var constructor = type.GetConstructor(new[] { typeof(IMessageSink), typeof(TestMethodDisplay), typeof(ITestMethod) });
			if (constructor != null)
				testCase = (ITestCase)constructor.Invoke(new object[] { listener, TestMethodDisplay.ClassAndMethod, testMethod });
			else
			{
				constructor = type.GetConstructor(new[] { typeof(IMessageSink), typeof(TestMethodDisplay), typeof(ITestMethod), typeof(object[]) });

				if (constructor == null)
					throw new Exception("Test case class " + testCaseClassName + " does not have a standard constructor signature compatible with Xunit test cases or theories.");

				testCase = (ITestCase)constructor.Invoke(new object[] { listener, TestMethodDisplay.ClassAndMethod, testMethod, argumentData.Arguments });
			}

			return testCase;
		}

		/// <summary>
		/// With null arguments, returns the first method with the given name. Otherwise a candidate
		/// must have the same parameter count and every argument must be non-null with a runtime
		/// FullName equal to the parameter type's Name. If none passes, the last same-count
		/// candidate that failed the comparison is returned, or null if none had that count.
		/// </summary>
		private IMethodInfo findBestMatchingMethod(ITypeInfo fixtureTypeInfo, string methodName, object[] arguments)
		{
			var candidateMethods = fixtureTypeInfo.GetMethods(true).Where(m => m.Name == methodName);
			IMethodInfo returnValue = null;

			foreach (var candidateMethod in candidateMethods)
			{
				if (arguments == null)
					return candidateMethod;

				var parameters = candidateMethod.GetParameters().ToArray();

				if (parameters.Length != arguments.Length)
					continue;

				var isMatch = true;

				for (int x = 0; x < parameters.Length; x++)
				{
					// A null argument always counts as a mismatch, since its type cannot be
					// compared.
					if (arguments[x] == null || parameters[x].ParameterType.Name != arguments[x].GetType().FullName)
					{
						returnValue = candidateMethod;
						isMatch = false;
						break;
					}
				}

				if (isMatch)
					return candidateMethod;
			}

			return returnValue;
		}

		/// <summary>
		/// Always null: this framework names no directory to clean up.
		/// </summary>
		public DirectoryPath GetDirectoryToCleanUpOnTermination(DirectoryPath solutionDirectory) => null;

		/// <summary>
		/// Always null: no custom working directory is supplied.
		/// </summary>
		public DirectoryPath GetCustomWorkingDirectory(DirectoryPath solutionDirectory) => null;

		/// <summary>
		/// Builds an application config that redirects every version of xunit.abstractions,
		/// xunit.core and xunit.execution.desktop to the version loaded alongside this module. Each
		/// redirect has a codeBase pointing at that assembly's file on disk, so the test process
		/// binds to these copies.
		/// </summary>
		private CustomTestConfig getCustomConfig()
		{
			return new CustomTestConfig(
				"<?xml version='1.0' encoding='utf-8'?>\r\n" +
				"<configuration>\r\n" +
				"  <runtime>\r\n" +
				"    <assemblyBinding xmlns='urn:schemas-microsoft-com:asm.v1'>\r\n" +
				"      <dependentAssembly>\r\n" +
				"        <assemblyIdentity name='xunit.abstractions' publicKeyToken='8d05b1bb7a6fdb6c' culture='neutral' />\r\n" +
				"        <bindingRedirect oldVersion='0.0.0.0-65535.65535.65535.65535' newVersion='" + typeof(ITestFrameworkExecutor).Assembly.GetName().Version + "' />\r\n" +
				"        <codeBase version='" + typeof(ITestFrameworkExecutor).Assembly.GetName().Version + "' href='file:///" + AppDomainHelper.GetLocationOnDisk(typeof(ITestFrameworkExecutor).Assembly, true).AbsolutePath + "' />\r\n" +
				"      </dependentAssembly>\r\n" +
				"      <dependentAssembly>\r\n" +
				"        <assemblyIdentity name='xunit.core' publicKeyToken='8d05b1bb7a6fdb6c' culture='neutral' />\r\n" +
				"        <bindingRedirect oldVersion='0.0.0.0-65535.65535.65535.65535' newVersion='" + typeof(FactAttribute).Assembly.GetName().Version + "' />\r\n" +
				"        <codeBase version='" + typeof(FactAttribute).Assembly.GetName().Version + "' href='file:///" + AppDomainHelper.GetLocationOnDisk(typeof(FactAttribute).Assembly, true).AbsolutePath + "' />\r\n" +
				"      </dependentAssembly>\r\n" +
				"      <dependentAssembly>\r\n" +
				"        <assemblyIdentity name='xunit.execution.desktop' publicKeyToken='8d05b1bb7a6fdb6c' culture='neutral' />\r\n" +
				"        <bindingRedirect oldVersion='0.0.0.0-65535.65535.65535.65535' newVersion='" + typeof(XunitTestFramework).Assembly.GetName().Version + "' />\r\n" +
				"        <codeBase version='" + typeof(XunitTestFramework).Assembly.GetName().Version + "' href='" + AppDomainHelper.GetLocationOnDisk(typeof(XunitTestFramework).Assembly, true).AbsolutePath + "' />\r\n" +
				"      </dependentAssembly>\r\n" +
				"    </assemblyBinding>\r\n" +
				"  </runtime>\r\n" +
				"</configuration>"
			);
		}

		public TestFrameworkDescription GetDescription()
		{
			var testFramework = new TestFrameworkDescription();
			// An assembly is treated as an xUnit v2 project when it references xunit.core or
			// xunit2.
			testFramework.FrameworkAssemblyNames = new[]
			{
				new TestFrameworkAssemblyName("xunit.core", null, null), new TestFrameworkAssemblyName("xunit2", null, null)
			};
			// The same three assemblies named in the custom config's binding redirects.
			testFramework.PriorityFrameworkAssemblyFilePaths = new[]
			{
				new TestFrameworkFileReference(AppDomainHelper.GetLocationOnDisk(typeof (ITestFrameworkExecutor).Assembly, true)),
				new TestFrameworkFileReference(AppDomainHelper.GetLocationOnDisk(typeof (XunitTestFramework).Assembly, true)),
				new TestFrameworkFileReference(AppDomainHelper.GetLocationOnDisk(typeof (FactAttribute).Assembly, true))
			};
			testFramework.FrameworkName = "XUnit";
			testFramework.CustomConfig = getCustomConfig();

			return testFramework;
		}

		/// <summary>
		/// Passes an empty string array, so no extra values are given to the default locator.
		/// </summary>
		public IClassMethodDescriptionLocator GetClassMethodDescriptionLocator(ClassMethodData classMethodData, IDictionary<string, MemberId> codeFileIdsByFilePath) => 
			new DefaultClassMethodDescriptionLocator(classMethodData, codeFileIdsByFilePath, new string[0]);

		/// <summary>
		/// Tests run in a multithreaded apartment unless configured otherwise.
		/// </summary>
		public System.Threading.ApartmentState GetDefaultApartmentState() => System.Threading.ApartmentState.MTA;

		/// <summary>
		/// Never asks for dynamic proxies, whatever the referenced assemblies are.
		/// </summary>
		public DynamicProxyInfo[] GetDynamicProxiesRequired(List<FilePath> referencedAssemblies) => new DynamicProxyInfo[0];
	}
}
