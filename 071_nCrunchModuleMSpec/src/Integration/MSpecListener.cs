/*
 * Receives MSpec run events and turns them into nCrunch test results, running each handler under
 * the monitor's lock and logging exceptions instead of throwing them. A context start opens the
 * fixture's test and makes it current. A specification start pauses the context test and starts
 * the specification's test. A specification end finishes that test and resumes the context test. A
 * context end finishes the fixture: it passes only if no child failed, and its time excludes the
 * children's time. Events must arrive in this nested order because later handlers read
 * _currentContext and _currentTest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;

namespace nCrunch.Module.MSpec.Integration
{
	/// <summary>
	/// A listener class used during a test run that receives events related to the run.
	/// </summary>
	public class MSpecListener
    {
    	private readonly TestTaskOutput _output;
        private readonly TestExecutionMapSet _mapSet;
        private readonly TestExecutionMonitor _monitor;
        /// <summary>
        /// This is the test that receives results and fatal errors: the running specification,
        /// otherwise the context test.
        /// </summary>
        private ExecutingTest _currentTest;
        private ExecutingTest _currentContext;
		private bool _considerInconclusiveTestsAsPassing;
		private MSpecTestNameRepository _testNameRepository;

		public MSpecListener(TestExecutionMonitor monitor, TestTaskOutput output, TestExecutionMapSet mapSet,
							bool considerInconclusiveTestsAsPassing, MSpecTestNameRepository testNameRepository)
        {
        	_testNameRepository = testNameRepository;
        	_considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
        	_monitor = monitor;
            _output = output;
    		_mapSet = mapSet;
        }

		private void doWithExceptionHandlingAndLock(Action action)
		{
			using (_monitor.Lock())
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
				    // The exception is logged, not rethrown, so one failing handler does not stop
				    // the MSpec run.
				    ServiceLocator.Get<ITestErrorLogger>().LogException(e);
				}				
			}
		}

        public void OnContextStart(object untypedContext)
		{
			var context = new ReflectedContextInfo(untypedContext);

			doWithExceptionHandlingAndLock(() =>
			                               	{
			                               		log("Context Start: {0}", context.Name);

			                               		// The fixture's TestName comes from the repository
			                               		// and is then matched to an output entry. A fixture
			                               		// with no entry starts nothing.
			                               		var testName = _testNameRepository.GetTestNameForFixture(context.TypeName);

			                               		var test = _output.GetTestByName(testName);

			                               		if (test != null)
			                               		{
			                               			_currentContext = new ExecutingTest(_monitor, _mapSet, test);
			                               			_currentContext.Start();
			                               			_currentTest = _currentContext;
			                               		}
			                               	});
        }

		public void OnContextEnd(object untypedContext)
		{
			var context = new ReflectedContextInfo(untypedContext);

			doWithExceptionHandlingAndLock(() =>
			                               	{
			                               		log("Context End: {0}", context.Name);

												var testName = _testNameRepository.GetTestNameForFixture(context.TypeName);

												var test = _output.GetTestByName(testName);

			                               		if (test != null)
			                               		{
			                               			// The children are the output tests whose fixture
			                               			// name equals the context test's name.
			                               			var contextTests = getAllTestsInCurrentContext().ToArray();


			                               			var totalExecutionTime = getTotalExecutionTime(contextTests);

													var contextPassed = !contextTests.Any(x => x.Result == ExecutedTest.ExecutionResult.TestFailed);

													// For example, 10 s since the context started with
													// children totalling 7 s leaves 3 s charged to the
													// context itself.
													_currentTest.Finish(contextPassed, contextPassed ? null : "Child test failed", (DateTime.Now - _currentContext.StartTime) - totalExecutionTime, true, true);

			                               			_currentTest = _currentContext = null;
			                               		}
			                               	});
        }

    	private static TimeSpan getTotalExecutionTime(IEnumerable<ExecutedTest> tests)
    	{
    		var totalExecutionTime = TimeSpan.Zero;

    		foreach (var executedTest in tests)
    			totalExecutionTime += executedTest.TestExecutionTime;

    		return totalExecutionTime;
    	}

    	private IEnumerable<ExecutedTest> getAllTestsInCurrentContext()
    	{
    		return _output.Tests.Where(x => x.TestName.TestFixtureName == _currentContext.TestName);
    	}

		public void OnSpecificationStart(object untypedSpecification)
		{
			var specification = new ReflectedSpecificationInfo(untypedSpecification);

			doWithExceptionHandlingAndLock(() =>
			                               	{
			                               		log("Specification Start: {0}.{1}", specification.ContainingType, specification.Name);

			                               		// This is paired with the Continue call at the end
			                               		// of OnSpecificationEnd.
			                               		_currentTest.Discontinue();

			                               		var testId = getTestId(specification);

			                               		var test = _output.GetTestByName(testId);

			                               		if (test != null)
			                               		{
			                               			_currentTest = new ExecutingTest(_monitor, _mapSet, test);
			                               			_currentTest.Start();
			                               		}
			                               	});
		}

		private TestName getTestId(ReflectedSpecificationInfo specification)
    	{
			// Spaces and both kinds of quote become underscores, so should "work" fine becomes
			// should__work__fine.
			var cleanedSpecName = specification.Name.Replace(" ", "_").Replace("\"", "_").Replace("'", "_");

			// A specification declared on the context's own type maps to Fixture.Name. One from
			// any other type is treated as a behavior.
			if (specification.ContainingType == _currentContext.TestName.FixtureNameWithParameters)
				return _testNameRepository.GetTestNameForTest(specification.ContainingType + "." + cleanedSpecName);

			return getTestIdForBehavior(specification, cleanedSpecName);
		}

    	private TestName getTestIdForBehavior(ReflectedSpecificationInfo specification, string methodName)
    	{
			// Behavior names take the form ContextFixture.ShortBehaviorType:spec.
			return _testNameRepository.GetTestNameForTest(_currentContext.TestName.FixtureNameWithParameters + "." + getShortTypeName(specification.ContainingType) + ":" + methodName);
		}

    	private string getShortTypeName(string fullTypeName)
    	{
    		var genericArgs = fullTypeName.IndexOf('<');
    		// The dot is searched only before any '<', so dots inside generic arguments are
    		// ignored. For example, A.B.Beh<X.Y> has '<' at 7 and its last dot at 3, which gives
    		// Beh<X.Y>. With no dot, or a dot only at index 0, the full name is returned.
    		var indexOfNamespaceSeparator = (genericArgs >= 0 ? fullTypeName.Substring(0, genericArgs) : fullTypeName).LastIndexOf('.');
    		return indexOfNamespaceSeparator > 0 ? fullTypeName.Substring(indexOfNamespaceSeparator + 1, fullTypeName.Length - indexOfNamespaceSeparator - 1) : fullTypeName;
    	}

    	public void OnSpecificationEnd(object untypedSpecification, object untypedResult)
		{
			var specification = new ReflectedSpecificationInfo(untypedSpecification);

			var result = new ReflectedResult(untypedResult);

			doWithExceptionHandlingAndLock(() =>
											{
												log("Specification End: {0}, Passed = {1}, Ignored = {2}", specification.Name, result.Passed, result.Ignored);

												var testId = getTestId(specification);

												// The result is applied only when the current test
												// is this specification's test; otherwise the event
												// only restores the context.
												if (_currentTest != null && _currentTest.TestName == testId)
												{
													var resultingException = result.Exception.ToString();

													if (result.Ignored)
														_currentTest.WriteToOutput("\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.");

													// The test passes when MSpec passed, or when it was
													// ignored and inconclusive results count as passing.
													_currentTest.Finish(result.Passed || (result.Ignored && _considerInconclusiveTestsAsPassing), resultingException, (DateTime.Now - _currentTest.StartTime), true, true);
												}

												// The context becomes current again, and Continue
												// pairs with Discontinue from OnSpecificationStart.
												_currentTest = _currentContext;
												_currentTest.Continue();
			                               	});
		}

		public void OnFatalError(object untypedException)
		{
			var exception = new ReflectedExceptionResult(untypedException);

			doWithExceptionHandlingAndLock(() =>
			                               	{
			                               		log("UnhandledException: {0}", exception.ToString());

			                               		// A fatal error is attached to whichever test is
			                               		// current. With none current, it is only logged.
			                               		if (_currentTest != null)
			                               			_currentTest.HandleException(exception.ToString());
			                               	});
		}

		private static void log(string line, params object[] parameters)
		{
			// MSpec is prefixed to the format string before the parameters are substituted.
			LoggingHelper.LogDetailedLine(string.Format("MSpec " + line, parameters));
		}
    }
}
