/*
 * Turns MSTest fixture and test start and finish events into ExecutingTest timings and results,
 * each handled under the monitor's lock. It tracks the running fixture in _currentSuite and the
 * active item in _currentTest. A fixture start makes the fixture both of these. A test start
 * pauses the fixture and switches to the test, and a test finish switches back and resumes the
 * fixture.
 */
using System;
using nCrunch.TestExecution;
using nCrunch.Common.Logging;
using System.Threading;
using nCrunch.Module.MSTest.Shared.Integration;
using nCrunch.Common;

namespace nCrunch.Module.MSTest.Integration
{
    class MSTestListener : IMSTestExceptionReporter
    {
        private TestExecutionMonitor _monitor;
        private TestTaskOutput _output;
        private TestExecutionMapSet _testExecutionMapSet;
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
                var resultFixture = _output.GetTestByName(fixture.TestName);

                _currentSuite = new ExecutingTest(_monitor, _testExecutionMapSet, resultFixture);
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

                // Subtracts the time of all tests in the fixture, so the fixture reports only its
                // own time: started 10 s ago with 7 s of tests gives 3 s.
                _currentTest.Finish(fixture.Passed, null, DateTime.Now - _currentTest.StartTime - _output.GetExecutionTimeForAllTestsInFixture(fixture.TestName), true, true);
                _currentTest = _currentSuite = null;
            }
        }

        public void TestStarted(MSTestTest test)
        {
            using (_monitor.Lock())
            {
                log("Test {0} has started", test.TestName);

                // Expects FixtureStarted to have run, since _currentTest is the fixture here and
                // is paused while the test runs.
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
                // Returning to the suite lets later exceptions and time accrue to the fixture
                // again.
                _currentTest = _currentSuite;
                _currentTest.Continue();
            }
        }

        public void TestFailedToRun(TestName test)
        {
            _monitor.MarkTestAsExecuted(test);
        }

        private static void log(string line, params object[] parameters)
		{
            // The thread id and MSTest prefix are joined before formatting, so {0} in line still
            // takes the first parameter.
            LoggingHelper.LogDetailedLine(string.Format(Thread.CurrentThread.ManagedThreadId + " MSTest " + line, parameters));
		}

        public void ReportException(Exception exception)
        {
            // Exceptions go to whichever test or fixture is active; outside a fixture _currentTest
            // is null and the exception is dropped.
            _currentTest?.AddException(exception.ToString());
        }
    }
}
