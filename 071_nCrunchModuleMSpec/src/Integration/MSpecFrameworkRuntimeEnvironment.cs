/*
 * Runs MSpec contexts inside the test process. InitialiseFrameworkRuntimeEnvironment must come
 * first: it loads the test assembly into a static field and stores the timeout, config and the
 * single listener proxy. RunTests builds a monitor and a name repository. Inside the monitored
 * execution it turns the fixtures of the tests to run into reflected contexts, wraps them in a
 * ContextEnumerable, and passes them with an intercepting listener to the reflected assembly
 * runner. A fixture whose context lookup throws is marked failed instead of being run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;
using ApartmentState = nCrunch.TestExecution.ApartmentState;

namespace nCrunch.Module.MSpec.Integration
{
	/// <summary>
	/// Runs tests within the test container.
	/// </summary>
	public class MSpecFrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment
	{
        private static Assembly _assembly;

		private int _defaultTimeout;
        private DynamicProxy _listenerProxy;
		private TestEnvironmentConfig _environmentConfig;

		/// <summary>
		/// Initialises the runtime environment ready for test execution.
		/// </summary>
		public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
		{
			_defaultTimeout = testEnvironmentConfig.DefaultTimeout;
            _assembly = ExecutionPlatform.LoadAssembly(testEnvironmentConfig.TestAssemblyFilePath);
		    // Single throws unless exactly one proxy is passed. The MSpecTestFramework in this
		    // document requests exactly one, the listener proxy.
		    _listenerProxy = dynamicProxies.Single();
		    _environmentConfig = testEnvironmentConfig;
		}

		/// <summary>
		/// Runs tests that are about to be executed.
		/// </summary>
		public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor messageProcessor)
		{
			var explorer = new ReflectedAssemblyExplorer();

            var monitor = new TestExecutionMonitor(_environmentConfig, parameters.TestsToRun.ToList(), output,
                new TimeoutValueReflector(new ClrAssembly(_assembly)), null, messageProcessor, testId => _defaultTimeout);

			var testNameRepository = new MSpecTestNameRepository(parameters.TestsToRun);

			monitor.PerformMonitoredTestExecution(() =>
			                                      	{
			                                      		// getContextsToExecute is an iterator, so no context
			                                      		// is looked up until this enumerable is walked.
			                                      		var contextsToExecute = ContextEnumerableBuilder.CreateForReflectedContexts(getContextsToExecute(monitor, explorer, output));

			                                      		var runOptions = new ReflectedRunOptions();

			                                      		var interceptingListener = new InterceptingListener(monitor, output, testMapSet,
																															parameters.ConsiderInconclusiveTestsAsPassing,
																															_listenerProxy, 
																															testNameRepository);

			                                      		var runner = new ReflectedAssemblyRunner(interceptingListener, runOptions);
			                                      		runner.Run(_assembly, contextsToExecute);
			                                      	});

		}

		private IEnumerable<ReflectedContext> getContextsToExecute(TestExecutionMonitor monitor, ReflectedAssemblyExplorer explorer, TestTaskOutput output)
		{
			// Fixture names are compared ignoring case under the current culture. Several tests
			// from one fixture therefore yield its context only once.
			var usedTypeIdentifiers = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

			foreach (var t in monitor.TestsToRun)
			{
				var fixture = t.TestName.FixtureNameWithParameters;
				
				if (usedTypeIdentifiers.Contains(fixture))
					continue;

				usedTypeIdentifiers.Add(fixture);

				// A fixture that the assembly cannot resolve by name is skipped without any
				// result.
				var typeRef = _assembly.GetType(fixture);
				if (typeRef == null)
					continue;

                ReflectedContext context = null;
			    try
			    {
			        context = explorer.FindContexts(typeRef);
                }
			    catch(Exception ex)
			    {
			        // Unwraps one level, so a wrapped exception reports its inner cause.
			        if (ex.InnerException != null) ex = ex.InnerException;

			        // The failure goes on the fixture's own test entry. If that entry is missing,
			        // the new exception ends the whole enumeration.
			        var test = output.GetTestByName(t.TestName.TestFixtureName);
			        if (test == null) throw new Exception("Unable to find test: "+t.TestName);

			        test.Exceptions.Add(ParsedException.Parse(ex.ToString(), test.TestName));
			        test.TraceOutput = ex.ToString();
			        test.Result = ExecutedTest.ExecutionResult.TestFailed;
			    }

			    // After a caught exception, context is still null, so the failed fixture is
			    // skipped here.
			    if (context == null || context.TargetIsNull)
					continue;

				LoggingHelper.LogDetailedLine(string.Format("Found context: {0}, with {1} specs", context.FullName, context.SpecificationCount));

				yield return context;
			}
		}

		/// <summary>
		/// The apartment state to use when running the test framework.  
		/// This method is required instead of the System.STAThreadAttribute on the Main() method
		/// of the consuming console application because nCrunch uses the AppDomaiSetup to apply the apartment state
		/// at application start time.
		/// </summary>
		public ApartmentState GetDefaultApartmentState()
		{
			return ApartmentState.STA;
		}
	}
}
