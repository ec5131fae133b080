/*
 * Turns fixture and test start and finish events into ExecutingTest records, doing all of this
 * under the monitor's lock. It tracks one current suite and one current test. A fixture start
 * makes the suite current. A test start discontinues whatever is current and starts the test, and
 * a test finish makes the suite current again and continues it. Calls must therefore nest as:
 * fixture start, then test starts and finishes, then fixture finish.
 */
using System;
using nCrunch.Common.Logging;
using nCrunch.Module.MSTest.Shared.Integration;
using nCrunch.TestExecution;
using System.Threading;

namespace nCrunch.Module.MSTest.Integration
{
	internal class MSTestListener : IMSTestExceptionReporter
	{
		private readonly TestExecutionMonitor _monitor;
		private readonly TestTaskOutput _output;
		private readonly TestExecutionMapSet _testExecutionMapSet;
		private ExecutingTest _currentSuite;
		private ExecutingTest _currentTest;

		public MSTestListener(TestExecutionMonitor monitor, TestTaskOutput output, TestExecutionMapSet testExecutionMapSet)
		{
			_testExecutionMapSet = testExecutionMapSet;
			_output = output;
			_monitor = monitor;
		}

		public void FixtureStarted(MSTestFixture fixture)
		{
			using (_monitor.Lock())
			{
				log("Fixture {0} has started", fixture.TestName);
				var testResult = _output.GetTestByName(fixture.TestName);
				_currentSuite = new ExecutingTest(_monitor, _testExecutionMapSet, testResult);
				_currentSuite.Start();
				_currentTest = _currentSuite;
			}
		}

		public void FixtureFinished(MSTestFixture fixture)
		{
			using (_monitor.Lock())
			{
				log("Fixture {0} has finished", fixture.TestName);

				if (!fixture.Passed)
					log("Exception was thrown");

				// The fixture's own time excludes its tests: for example, 10 s elapsed minus 7 s
				// spent in tests is reported as 3 s.
				_currentTest.Finish(fixture.Passed, null, DateTime.Now - _currentTest.StartTime - _output.GetExecutionTimeForAllTestsInFixture(fixture.TestName), true, true);
				// Clearing both means exceptions reported between fixtures are dropped by
				// ReportException.
				_currentTest = _currentSuite = null;
			}
		}

		public void TestStarted(MSTestTest test)
		{
			using (_monitor.Lock())
			{
				log("Test {0} has started", test.TestName);
				// At this point the current test is the suite; it is resumed with Continue in
				// TestFinished.
				_currentTest.Discontinue();
				_currentTest = new ExecutingTest(_monitor, _testExecutionMapSet, _output.GetTestByName(test.TestName));
				_currentTest.Start();
			}
		}

		public void TestFinished(MSTestTest test)
		{
			using (_monitor.Lock())
			{
				log("Test {0} has finished", test.TestName);

				if (!test.Passed)
					log("Exception was thrown");

				_currentTest.Finish(test.Passed, null, DateTime.Now - _currentTest.StartTime, true, true);
				_currentTest = _currentSuite;
				_currentTest.Continue();
			}
		}

		public void TestFailedToRun(Common.TestName test)
		{
			// This call only marks the test as executed with the monitor and does not take the
			// monitor's lock.
			_monitor.MarkTestAsExecuted(test);
		}

		private static void log(string line, params object[] parameters)
		{
			// Each logged line is prefixed with the managed thread id, so output from different
			// threads can be told apart.
			LoggingHelper.LogDetailedLine(string.Format(Thread.CurrentThread.ManagedThreadId + " MSTest " + line, parameters));
		}

		public void ReportException(Exception exception)
		{
			// With no current test or fixture, the exception is silently ignored.
			_currentTest?.AddException(exception.ToString());	
		}
	}
}
