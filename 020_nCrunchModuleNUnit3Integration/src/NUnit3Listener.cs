/*
 * Turns NUnit 3 progress events, which arrive as XML strings, into start, finish, output and
 * exception records for the tests being run. Each event is parsed into a message type and
 * dispatched inside the monitor's lock to suite or test handlers. The handlers resolve NUnit ids
 * through NUnit3TestMap and find the matching test in the task output. A fixture suite is tracked
 * as _currentSuite and a test case as _currentTest. When a test ends, _currentTest falls back to
 * the suite so that fixture-level output and exceptions attach to it. After the assembly suite
 * ends or GoDeaf is called, every further event is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.Module.NUnit3.Integration
{
	internal class NUnit3Listener : INUnit3CallbackHandler
	{
		private readonly TestExecutionMonitor _monitor;
		private readonly TestTaskOutput _output;
		/// <summary>
		/// Keeps one record per test name. A repeated start of the same test restarts the existing
		/// record instead of creating a second one.
		/// </summary>
		private readonly IDictionary<TestName, ExecutingTest> _executingTests = new Dictionary<TestName,ExecutingTest>();
		/// <summary>
		/// Set when the assembly-level suite finishes, or by GoDeaf.
		/// </summary>
		private bool _allResultsReported;
		private readonly NUnit3TestMap _testMap;
		private readonly TestExecutionMapSet _mapSet;
		private ExecutingTest _currentSuite;
		private ExecutingTest _currentTest;
		private readonly bool _considerInconclusiveTestsAsPassing;

		public NUnit3Listener(TestExecutionMonitor monitor, TestTaskOutput output, NUnit3TestMap testMap, TestExecutionMapSet mapSet, bool considerInconclusiveTestsAsPassing)
		{
			_considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
			_mapSet = mapSet;
			_testMap = testMap;
			_output = output;
			_monitor = monitor;
		}

		public void RaiseCallbackEvent(string eventArgument)
		{
			try
			{
				CpuAffinityController.Instance.EnsureSatelliteThreadCpuAffinityIsAssigned();

				using (_monitor.Lock())
				{                    
					if (_allResultsReported)
					{
						log("Ignored - " + eventArgument);
						return;
					}

					log(eventArgument);
					// Create returns null for unrecognised prefixes. None of the type checks below
					// match null, so such events are only logged.
					var messageType = NUnit3Message.Create(eventArgument);

					if (messageType is StartSuiteMessage)
						suiteStarted(messageType);
					else if (messageType is EndSuiteMessage)
						suiteFinished((EndSuiteMessage)messageType);
					else if (messageType is StartTestMessage)
						testStarted(messageType);
					else if (messageType is EndTestMessage)
						testFinished((EndTestMessage)messageType);
					else if (messageType is TestOutputMessage)
					{
						// Test output is written to the console rather than to any particular
						// test's record.
						Console.Write(((TestOutputMessage)messageType).ParseOutputText());
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure while handling an event is logged here and not rethrown to the
				// caller.
				ServiceLocator.Get<ITestErrorLogger>().LogException(ex);
			}
		}

		private void suiteStarted(NUnit3Message message)
		{
			log("Suite started: " + message.FullName);

			var testName = _testMap.GetFixtureTestNameByNUnitId(message.Id);
			// A suite id that is not the fixture of a test being run leaves the current suite
			// unchanged.
			if (testName == null)
				return;

			var currentTest = _output.GetTestByName(testName);
			if (currentTest == null)
				return;

			_currentSuite = new ExecutingTest(_monitor, _mapSet, currentTest);
			_currentSuite.Start();
		    // The suite also becomes the current test, so fixture-level output and exceptions land
		    // on it until a test case starts.
		    _currentTest = _currentSuite;
		}

		private void suiteFinished(EndSuiteMessage message)
		{
			log("Suite finished ("+message.Type+"): " + message.FullName + ", result = " + message.Result);

			// The assembly suite is the last one to report, so all later events are ignored.
			if (message.Type == "Assembly")
			{
				_allResultsReported = true;
				return;
			}

			var testName = _testMap.GetFixtureTestNameByNUnitId(message.Id);
			if (testName == null)
				return;

			var currentTest = _output.GetTestByName(testName);
			if (currentTest != null)
			{
				// If the suite's start was missed, the end message is reused as the start message,
				// since suiteStarted reads only its Id and FullName.
				if (_currentSuite == null)
					suiteStarted(message);

				if (message.FailureMessage != null)
					_currentTest.WriteToOutput(message.FailureMessage);

				// The fixture's own time is the elapsed time since the suite started minus its
				// tests' total time. For example, 10s elapsed with tests summing to 7s records 3s.
				// The fixture passes only if none of those tests failed.
				var allTests = getAllTestsInCurrentContext().ToArray();
				var totalExecutionTime = getTotalExecutionTime(allTests);
				var hasNoFailedTests = !allTests.Any(x => x.Result == ExecutedTest.ExecutionResult.Failed);

				recordAssertionResults(message);
                _currentTest.Finish(hasNoFailedTests, null, DateTime.Now - _currentSuite.StartTime - totalExecutionTime, false, true);
			    _currentTest = _currentSuite = null;
			}
		}

		private void testStarted(NUnit3Message message)
		{
			log("    Test started: " + message.FullName);

			// The active record, usually the suite, is discontinued while the test runs.
			// testFinished continues the suite afterwards.
			if (_currentTest != null)
				_currentTest.Discontinue();

			var testName = _testMap.GetTestNameByNUnitId(message.Id);
			if (testName == null)
				return;

			var executingTest = _executingTests.TryGet(testName);
			if (executingTest != null)
			{
				_currentTest = executingTest;
				_currentTest.Start();
				return;
			}

			var currentTest = _output.GetTestByName(testName);
			if (currentTest != null)
			{
				_currentTest = new ExecutingTest(_monitor, _mapSet, currentTest);
				_executingTests[testName] = _currentTest;
				_currentTest.Start();
			}
		}

		private void testFinished(EndTestMessage message)
		{
			log("    Test finished: " + message.FullName + ", result = " + message.Result);
			var testName = _testMap.GetTestNameByNUnitId(message.Id);
			if (testName == null)
				return;

			// With no start seen and nothing current, the end message also serves as the start
			// message.
			if (_currentTest == null && _currentSuite == null)
				testStarted(message);

			if (_currentTest != null)
			{
				// If the current record is still this test's fixture, the test's start was missed,
				// so it is started now.
				if (_currentTest.TestName == testName.TestFixtureName)
					testStarted(message);

				if (_currentTest.TestName == testName)
				{
					if (message.Output != null)
						_currentTest.WriteToOutput(message.Output);

					if (message.FailureMessage != null)
						_currentTest.WriteToOutput(message.FailureMessage);

					foreach (var warning in message.AssertionResults.Where(a => a.ResultType.CompareCaseInsensitive("Warning")))
						_currentTest.WriteToOutput("\r\nWARNING: " + warning.Message + "\r\n");

					// Skipped and Inconclusive are both inconclusive. They count as a pass only
					// when the project setting allows it, while Passed and Warning always pass.
					var inconclusive = message.Result == "Skipped" || message.Result == "Inconclusive";
					if (inconclusive)
					{
						_currentTest.WriteToOutput("\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the '"+
							"Consider inconclusive tests as passing" + 
							"' NCrunch project-level configuration setting.");
						_currentTest.WriteToOutput("\r\n\r\n" + message.InconclusiveMessage);
					}

					recordAssertionResults(message);
					_currentTest.Finish(message.Result == "Passed" || message.Result == "Warning" || (inconclusive && _considerInconclusiveTestsAsPassing), null, DateTime.Now - _currentTest.StartTime, false, true);
				}
			}

			// Whatever the outcome, the current record falls back to the suite (null outside a
			// suite), and the suite's timing resumes.
			_currentTest = _currentSuite;
            if (_currentSuite != null)
                _currentTest.Continue();
		}

		private void recordAssertionResults(NUnit3ResultMessage message)
		{
			// Each Failed or Error assertion adds its own exception. The message-level exception
			// is added only when no assertion did.
			var assertionFailed = false;
			if (message.AssertionResults.Count > 0)
			{
				foreach(var assertionResult in message.AssertionResults)
					if (assertionResult.ResultType.CompareCaseInsensitive("Failed") || assertionResult.ResultType.CompareCaseInsensitive("Error"))
					{
						_currentTest.AddException(assertionResult.ExceptionMessage);
						assertionFailed = true;
					}
			}

			if (!assertionFailed && message.ExceptionMessage != null)
				_currentTest.AddException(message.ExceptionMessage);
		}

		private static TimeSpan getTotalExecutionTime(IEnumerable<ExecutedTest> tests)
		{
			var result = TimeSpan.Zero;
			foreach (var test in tests)
				result = result + test.TestExecutionTime;
			return result;
		}

		private IEnumerable<ExecutedTest> getAllTestsInCurrentContext()
		{
			// Selects tests whose fixture name equals the current suite's name, so _currentSuite
			// must be set when this is called.
			return _output.Tests.Where(x => x.TestName.TestFixtureName == _currentSuite.TestName);
		}

		public string GetCallbackResult()
		{
			return null;
		}

		/// <summary>
		/// Makes every later callback a logged no-op, the same as reaching the end of the assembly
		/// suite.
		/// </summary>
		public void GoDeaf()
		{
			_allResultsReported = true;
		}

		private void log(string line)
		{
			LoggingHelper.LogDetailedLine("NUnit3 " + line);
		}
	}
}
