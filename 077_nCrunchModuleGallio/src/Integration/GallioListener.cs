/*
 * Turns Gallio runner events into NCrunch test results. Step-start and step-finish events are
 * handled under the monitor's lock, and their exceptions are logged rather than thrown. Fixtures
 * that directly contain test cases become ExecutingTests pushed on a suite stack. Primary steps of
 * test cases start and finish their own ExecutingTest. When a test case finishes, control returns
 * to the fixture at the top of the stack, which is discontinued while the test runs and continued
 * afterwards. Non-primary steps and log entries go to whichever test is current. Gallio statuses
 * map to pass or fail, optionally counting inconclusive and skipped results as passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallio.Common.Markup;
using Gallio.Common.Markup.Tags;
using Gallio.Model;
using Gallio.Model.Schema;
using Gallio.Runner.Events;
using Gallio.Runtime.Logging;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;

namespace nCrunch.Module.Gallio.Integration
{
    internal class GallioListener
    {
        private readonly TestExecutionMonitor _monitor;
        private readonly TestTaskOutput _output;
        private readonly TestExecutionMapSet _testExecutionMapSet;
        private readonly bool _considerInconclusiveTestsAsPassing;
        /// <summary>
        /// The test that currently receives output: either a running test case or the innermost
        /// fixture. It is null before any fixture starts and after the last fixture finishes.
        /// </summary>
        private ExecutingTest _currentTest;
        /// <summary>
        /// Fixtures in nesting order; the top is the one a finished test case hands control back
        /// to.
        /// </summary>
        private Stack<ExecutingTest> _currentSuites;
        private GallioTestNameRepository _testNameRepository;

        public GallioListener(TestExecutionMonitor monitor, ITestRunnerEvents testRunnerEvents, TestTaskOutput output, TestExecutionMapSet testExecutionMapSet, GallioTestNameRepository testNameRepository, bool considerInconclusiveTestsAsPassing)
        {
            _testNameRepository = testNameRepository;
            _testExecutionMapSet = testExecutionMapSet;
            _output = output;
            _monitor = monitor;
            _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
            
            // Handlers are attached here, so the listener receives events as soon as it is
            // constructed.
            testRunnerEvents.TestStepStarted += TestStepStarted;
            testRunnerEvents.TestStepFinished += TestStepFinished;
            testRunnerEvents.LogEntrySubmitted += testRunnerEvents_LogEntrySubmitted;

            _currentSuites = new Stack<ExecutingTest>();
        }

        private void testRunnerEvents_LogEntrySubmitted(object sender, LogEntrySubmittedEventArgs e)
        {
            // Log entries that arrive while no test or fixture is current are dropped.
            if (_currentTest != null)
                _currentTest.WriteToOutput(e.Message);
        }

        private void TestStepStarted(object sender, TestStepStartedEventArgs e)
        {
            doWithExceptionHandling(() =>
                                    {
                                        log("Test {0} has started", e.Test.FullName);

                                        if (e.Test.IsTestCase)
                                        {
                                            // Only the primary step of a test case starts a test;
                                            // secondary steps are reported only when they finish.
                                            if (e.TestStepRun.Step.IsPrimary)
                                                testStarted(e);   
                                        }
                                        else
                                        {
                                            suiteStarted(e);
                                        }
                                    });
        }

        private void TestStepFinished(object sender, TestStepFinishedEventArgs e)
        {
            doWithExceptionHandling(() =>
                                    {
                                        log("Test {0} has finished", e.Test.FullName);

                                        if (e.Test.IsTestCase)
                                        {
                                            if (e.TestStepRun.Step.IsPrimary)
                                                testFinished(e);
                                            else
                                            {
                                                // A secondary step's failure is added to the current
                                                // test as an extra exception, and its log is
                                                // appended under the step name. The test result
                                                // therefore carries output from all of its steps.
                                                string exceptionMessage = readExceptionStringFromTestLog(e.TestStepRun.TestLog);
                                                if (exceptionMessage != null)
                                                    _currentTest.AddException(exceptionMessage);

                                                _currentTest.WriteToOutput("\r\n\r\n" + e.TestStepRun.Step.Name + ":\r\n\r\n" + e.TestStepRun.TestLog);
                                            }
                                        }
                                        else
                                        {
                                            suiteFinished(e);
                                        }
                                    });
        }

        private void suiteStarted(TestStepStartedEventArgs e)
        {
            // Suites without direct test-case children are ignored, so only fixtures that hold
            // tests enter the stack.
            if (!e.Test.Children.Any(c => c.IsTestCase))
                return;

            // The fixture is looked up by its type name. An unknown name, or a test absent from
            // the output, stops here before anything is pushed.
            TestName testName = getFixtureTestId(e.Test);
            if (testName == null)
                return;

            ExecutedTest test = _output.GetTestByName(testName);
            if (test == null)
                return;

            // The previously current test or fixture is discontinued before the new fixture takes
            // over.
            if (_currentTest != null)
                _currentTest.Discontinue();

            ExecutingTest executingTest = new ExecutingTest(_monitor, _testExecutionMapSet, test);
            executingTest.Start();

            _currentSuites.Push(executingTest);
            _currentTest = executingTest;
        }

        private TestName getFixtureTestId(TestData test)
        {
            return _testNameRepository.GetTestNameForFixture(test.CodeReference.TypeName);
        }

        private void suiteFinished(TestStepFinishedEventArgs e)
        {
            if (!e.Test.Children.Any(c => c.IsTestCase))
                return;

            // These are the same checks suiteStarted applies, so a fixture is popped here only if
            // it was pushed there.
            TestName testName = getFixtureTestId(e.Test);
            if (testName == null)
                return;

            if (_output.GetTestByName(testName) != null)
            {
                _currentTest.WriteToOutput(e.TestStepRun.TestLog.ToString());
                // The fixture's duration comes from Gallio's own step start and end times.
                _currentTest.Finish(
                    wasTestSuccessful(e.TestStepRun.Result.Outcome.Status),
                    readExceptionStringFromTestLog(e.TestStepRun.TestLog),
                    e.TestStepRun.EndTime - e.TestStepRun.StartTime,
                    true,
                    true);

                _currentSuites.Pop();
                // The next outer fixture, if any, becomes current again.
                _currentTest = _currentSuites.Any() ? _currentSuites.Peek() : null;
            }
        }

        private void testStarted(TestStepStartedEventArgs e)
        {
            TestName testName = _testNameRepository.GetTestNameForTest(e.Test.Id);
            if (testName == null)
                return;
            
            // The enclosing fixture, made current by suiteStarted, is discontinued before the test
            // case takes over.
            _currentTest.Discontinue();

            ExecutedTest test = _output.GetTestByName(testName);
            if (test == null)
                return;
            
            _currentTest = new ExecutingTest(_monitor, _testExecutionMapSet, test);
            _currentTest.Start();
        }

        private void testFinished(TestStepFinishedEventArgs e)
        {
            TestName testName = _testNameRepository.GetTestNameForTest(e.Test.Id);
            if (testName == null)
                return;

            // A test is finished only if it is the one testStarted made current. Otherwise no
            // result is recorded, but control still returns to the fixture.
            if (_currentTest != null && _currentTest.TestName == testName)
            {
                _currentTest.WriteToOutput(e.TestStepRun.TestLog.ToString());
                
                // Both Inconclusive and Skipped get this note, matching the set that
                // wasTestSuccessful treats as passes when the option is on.
                if (e.TestStepRun.Result.Outcome.Status == TestStatus.Inconclusive || e.TestStepRun.Result.Outcome.Status == TestStatus.Skipped)
                    _currentTest.WriteToOutput("\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.");

                // Duration is measured on the wall clock from the ExecutingTest's StartTime, not
                // from Gallio's step times.
                _currentTest.Finish(
                    wasTestSuccessful(e.TestStepRun.Result.Outcome.Status), 
                    readExceptionStringFromTestLog(e.TestStepRun.TestLog),
                    DateTime.Now - _currentTest.StartTime,
                    false,
                    true);
            }
            
            // Control returns to the innermost fixture, which resumes after being discontinued in
            // testStarted.
            _currentTest = _currentSuites.Peek();
            _currentTest.Continue();
        }

        private bool wasTestSuccessful(TestStatus status)
        {
            // With the option off, only Passed succeeds; with it on, Passed, Inconclusive and
            // Skipped all succeed, and any other status such as Failed still fails.
            return !_considerInconclusiveTestsAsPassing
                        ? status == TestStatus.Passed
                        : (status == TestStatus.Passed ||
                            status == TestStatus.Inconclusive ||
                            status == TestStatus.Skipped);
        }

        private string readExceptionStringFromTestLog(StructuredDocument testLog)
        {
            // Only the first entry of the log's Failures stream is used; a missing or empty stream
            // means no exception.
            StructuredStream failures = testLog.GetStream("Failures");
            if (failures == null || failures.Body.Contents.Count == 0)
                return null;

            string errorMessage = failures.Body.Contents.First().ToString();
            
            // Strips a leading header; for example "Exception\nBoom" becomes "Boom", while text
            // without the header is returned unchanged.
            if (errorMessage.StartsWith("Exception\n"))
                errorMessage = errorMessage.Substring("Exception\n".Length, errorMessage.Length - "Exception\n".Length);

            return errorMessage;
        }

        private void doWithExceptionHandling(Action action)
        {
            // Each event handler runs under the monitor's lock, and any exception is logged inside
            // it instead of propagating into Gallio's event dispatch.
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

        private static void log(string line, params object[] parameters)
        {
            // Prefixes the managed thread id so that interleaved event logs can be told apart.
            Logger.LogLine(System.Threading.Thread.CurrentThread.ManagedThreadId + " Gallio " + line, parameters);
        }
    }
}
