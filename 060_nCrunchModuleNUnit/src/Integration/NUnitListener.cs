/*
 * Receives NUnit's event callbacks and turns them into the host's executing-test records, tracking
 * the fixture being run in _currentSuite and the test inside it in _currentTest. A suite start
 * opens a fixture record and redirects Console output into a buffer. A test start discontinues the
 * current record and opens one for the test with its own buffer. A test finish writes the buffered
 * output, records pass or fail and makes the fixture current again. A suite finish closes the
 * fixture, charging it only the time not spent in its tests. Subclasses decide which handler each
 * NUnit event reaches, and the monitor's lock guards this shared state.
 */
using System;
using NUnit.Core;
using nCrunch.Common;
using nCrunch.TestExecution;
using System.IO;
using EventListener = NUnit.Core.EventListener;
using System.Text;
using nCrunch.Common.Logging;
using ExecutedTest = nCrunch.TestExecution.ExecutedTest;
using NUnitTestResult = NUnit.Core.TestName;
using TestName = nCrunch.Common.TestName;
using System.Threading;

namespace nCrunch.Module.NUnit.Integration
{
    internal abstract class NUnitListener: EventListener
    {
        protected readonly TestTaskOutput _output;
        
        /// <summary>
        /// Between tests this is the same object as _currentSuite; both are null outside a fixture.
        /// </summary>
        protected ExecutingTest _currentTest;
        protected ExecutingTest _currentSuite;

        private readonly TestExecutionMapSet _testExecutionMapSet;
        /// <summary>
        /// Receive Console output once redirected, one buffer for the current test and one for the
        /// current fixture, each replaced at every start.
        /// </summary>
        private StringBuilder _currentTestOutput;
        private StringBuilder _currentTestSuiteOutput;

        private readonly INUnitTestRepository _testRepository;
        private readonly TestExecutionMonitor _monitor;
        private bool _considerInconclusiveTestsAsPassing;

        /// <summary>
        /// Declared abstract so each subclass can route suite and test events to the handlers below
        /// in its own way.
        /// </summary>
        public abstract void SuiteStarted(NUnitTestResult testName);
        public abstract void SuiteFinished(TestResult result);
        public abstract void TestStarted(NUnitTestResult testName);
        public abstract void TestFinished(TestResult result);

        public NUnitListener(INUnitTestRepository testRepository, TestExecutionMonitor monitor, TestTaskOutput output, TestExecutionMapSet testExecutionMapSet, bool considerInconclusiveTestsAsPassing)
        {
            _monitor = monitor;
            _testRepository = testRepository;
            _output = output;
            _testExecutionMapSet = testExecutionMapSet;
            _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
        }

        /// <summary>
        /// Handlers run under the monitor's lock, and any exception is logged instead of reaching
        /// NUnit's runner, so the run carries on.
        /// </summary>
        protected void doWithExceptionHandlingAndLock(Action action)
        {
            using (_monitor.Lock())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    ServiceLocator.Get<ITestErrorLogger>().LogException(ex);
                }
            }
        }

        protected TestName GetNCrunchTestName(string nUnitTestName, string nUnitTestId)
        {
            return _testRepository.GetTestIdFromNUnitName(nUnitTestName, nUnitTestId);
        }

        protected TestName GetNCrunchFixtureTestName(string nUnitFixtureName)
        {
            return _testRepository.GetFixtureIdFromNUnitName(nUnitFixtureName);
        }

        /// <summary>
        /// Nothing is tracked at run level; run start and a finished run result need no handling.
        /// </summary>
        public void RunStarted(string name, int testCount)
        {
        }

        public void RunFinished(TestResult result)
        {
        }

        public void RunFinished(Exception exception)
        {
            log("RunFinished: {0}", exception);

            // An exception that ends the run is charged to whichever test is current at that
            // moment.
            if (exception != null && _currentTest != null)
                _currentTest.HandleException(exception);
        }

        protected void doTestStarted(NUnitTestResult testName)
        {
            using (_monitor.Lock())
            {
                log("TestStarted: {0}", testName);

                // A test reported outside any fixture gets no record and no output capture.
                if (_currentSuite == null)
                {
                    log("NUnit has reporting a test as starting outside of a fixture.  Execution of this test will be ignored: {0}", testName);
                    return;
                }

                var nCrunchTestName = GetNCrunchTestName(testName.FullName, testName.TestID.ToString());

                // A repeated start for the test that is already current is ignored, keeping its
                // record and output buffer.
                if (nCrunchTestName == _currentTest.TestName)
                    return;

                // The record that was current, usually the fixture, is discontinued before a new
                // test takes over; doTestFinished continues the fixture afterwards.
                _currentTest.Discontinue();

                _currentTestOutput = new StringBuilder();
                // Console output is captured into a new buffer from here, even when the test is
                // not found in the output below.
                Console.SetOut(new StringWriter(_currentTestOutput));

                var outputTest = _output.GetTestByName(nCrunchTestName);
                // If the name has no record in the output, _currentTest stays the previous, now
                // discontinued, record.
                if (outputTest != null && outputTest.TestName != _currentTest.TestName)
                {
                    _currentTest = new ExecutingTest(_monitor, _testExecutionMapSet, outputTest);
                    _currentTest.Start();
                }
            }
        }

        protected void doTestFinished(TestResult result)
        {
            using (_monitor.Lock())
            {
                log("TestFinished: {0}, {1}, {2}, {3}", result.FullName, result.IsSuccess, result.Message, result.StackTrace);

                if (_currentTest == null)
                {
                    log("NUnit has reporting a test as finishing when the test has not started execution.  Results for this report will be ignored: {0}", result.FullName);
                    return;
                }

                // Buffered output is attached before the result is recorded, so it ends up on the
                // test that was current.
                handleTestOutput(_currentTestOutput.ToString());

                var nCrunchTestName = GetNCrunchTestName(result.FullName, result.Test.TestName.TestID.ToString());

                // Only a finish for the current test records a result; any other finish just makes
                // the fixture current again.
                if (_currentTest != null && _currentTest.TestName == nCrunchTestName)
                {
                    var exceptionString = getExceptionStringFromResult(result);

                    if (isInconclusiveResult(result))
                        Console.WriteLine("\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.");

                    // With the option off, an Ignored test is recorded as not passed, and its
                    // description is written to its output.
                    var passed = wasTestSuccessful(result);
                    if (!passed)
                        writeDescriptionIfPresent();

                    // The duration runs from the test's start time until now.
                    _currentTest.Finish(passed, exceptionString, DateTime.Now - _currentTest.StartTime, true, true);
                }

                // Runs whether or not a result was recorded, so the fixture record resumes for the
                // next test.
                _currentTest = _currentSuite;
                _currentTest.Continue();
            }
        }

        private void writeDescriptionIfPresent()
        {
            var description = _testRepository.GetTestDescription(_currentTest.TestName);
            if (!description.IsEmptyOrNull())
                _currentTest.WriteToOutput(description);
        }

        private bool wasTestSuccessful(TestResult result)
        {
            if (result.IsSuccess)
                return true;

            // Inconclusive results pass only when the option is set; any other non-success fails.
            if (isInconclusiveResult(result))
                return _considerInconclusiveTestsAsPassing;

            return false;
        }

        private bool isInconclusiveResult(TestResult result)
        {
            var resultState = result.ResultState;

            if (resultState == ResultState.Inconclusive || resultState == ResultState.NotRunnable ||
                resultState == ResultState.Skipped || resultState == ResultState.Ignored)
                return true;

            //Under some circumstances, a complete test fixture failure can be reported as a failure
            //rather than an inconclusive result.  Here we ensure that no true failures have occurred
            //within a fixture before we alter our results to be inconclusive.
            if (result.ResultState == ResultState.Failure &&
                result.Test.TestType == "TestFixture" && noTrueFailuresExistUnderFixture(result))
                return true;

            return false;
        }

        /// <summary>
        /// A failing child counts as a true failure unless it is a Theory whose message says all
        /// its cases were inconclusive.
        /// </summary>
        private bool noTrueFailuresExistUnderFixture(TestResult fixtureResult)
        {
            foreach (TestResult testCaseResult in fixtureResult.Results)
            {
                if (testCaseResult.IsFailure &&
                    !(testCaseResult.Test.TestType == "Theory" && testCaseResult.Message == "All test cases were inconclusive"))
                    return false;
            }
            return true;
        }

        protected static string getExceptionStringFromResult(TestResult result)
        {
            // A message "Expected 1" and stack trace "at X" give "Expected 1\r\nat X"; an empty
            // message gives the stack trace alone.
            return string.IsNullOrEmpty(result.Message)
                ? result.StackTrace
                : result.Message + "\r\n" + result.StackTrace;
        }

        protected void doSuiteStarted(NUnitTestResult testName)
        {
            using (_monitor.Lock())
            {
                log("SuiteStarted: {0}", testName);
                var nCrunchTestName = GetNCrunchFixtureTestName(testName.FullName);

                // Suites that don't map to a fixture, or whose fixture is already current, leave
                // the state unchanged.
                if (nCrunchTestName == null ||
                    (_currentTest != null && nCrunchTestName == _currentTest.TestName))
                    return;

                _currentTestSuiteOutput = new StringBuilder();
                Console.SetOut(new StringWriter(_currentTestSuiteOutput));

                var outputTest = _output.GetTestByName(nCrunchTestName);
                if (outputTest != null)
                {
                    // The new fixture record replaces _currentSuite and also becomes the current
                    // test.
                    _currentSuite = new ExecutingTest(_monitor, _testExecutionMapSet, outputTest);

                    _currentSuite.Start();

                    _currentTest = _currentSuite;
                }
            }
        }

        protected void doSuiteFinished(TestResult result)
        {
            using (_monitor.Lock())
            {
                log("SuiteFinished: {0}, {1}, {2}, {3}", result.FullName, result.IsSuccess, result.Message, result.StackTrace);

                // With no fixture open, such as a namespace suite or an unmapped fixture, nothing
                // is recorded.
                if (_currentSuite == null)
                    return;

                handleTestOutput(_currentTestSuiteOutput.ToString());

                var nCrunchTestName = GetNCrunchFixtureTestName(result.Test.TestName.FullName);
                if (nCrunchTestName == null)
                    return;

                if (_output.GetTestByName(nCrunchTestName) != null && _currentTest != null)
                {
                    // The fixture is charged only time outside its tests: if the suite ran 10
                    // seconds and its tests took 8, it records 2.
                    var executionTimeOfAllTests = _output.GetExecutionTimeForAllTestsInFixture(_currentSuite.TestName);
                    var exceptionString = getExceptionStringFromResult(result);
                    _currentTest.Finish(wasTestSuccessful(result), exceptionString, DateTime.Now - _currentSuite.StartTime - executionTimeOfAllTests, true, true);
                    // Clearing both means tests reported before the next suite start are ignored
                    // by doTestStarted.
                    _currentTest = _currentSuite = null;
                }
            }
        }

        public void UnhandledException(Exception exception)
        {
            doWithExceptionHandlingAndLock(() =>
            {
                log("UnhandledException: {0}", exception);

                // An unhandled exception with no current test is only logged.
                if (_currentTest != null)
                    _currentTest.HandleException(exception);
            });
        }

        public void TestOutput(TestOutput testOutput)
        {
            doWithExceptionHandlingAndLock(() =>
            {
                // Output NUnit delivers directly is treated like captured Console output and goes
                // to the current test.
                handleTestOutput(testOutput.Text);
            });
        }

        protected bool checkForSetUpFixtureFailure(TestResult result)
        {
            // Only a SetUpFixture that errored with a stack trace qualifies; returning true tells
            // the caller to skip its normal handling.
            if (result.Test.TestType == "SetUpFixture" &&
                result.IsError &&
                result.StackTrace != null)
            {
                // A SetUpFixture runs around a whole namespace, so its failure is applied to every
                // known test.
                _output.ApplyFailureToAllKnownTests("NUnit reported a failure when executing a SetUpFixture: " + getExceptionStringFromResult(result));
                return true;
            }

            return false;
        }

        private void handleTestOutput(string testOutput)
        {
            // Output arriving while no test is current is dropped rather than buffered.
            if (_currentTest != null)
            {
                _currentTest.WriteToOutput(testOutput);
                _monitor.CheckTestOutputForBackgroundException(testOutput);
            }
        }

        protected static void log(string line, params object[] parameters)
        {
            // The thread id prefix separates log lines from different threads; the line is used as
            // the format string for the parameters.
            LoggingHelper.LogDetailedLine(string.Format(Thread.CurrentThread.ManagedThreadId + " NUnit " + line, parameters));
        }
    }
}
