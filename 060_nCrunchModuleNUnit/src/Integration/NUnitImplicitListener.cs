/*
 * Routes NUnit's start and finish events for tests and suites to the base listener's handlers when
 * tests are matched by name alone. Each event runs under the monitor's lock, and any exception is
 * logged rather than thrown back into NUnit. Names ending in ")" are treated as test cases or
 * parameterized suites: their start writes a header, and a failure is added as an exception to
 * whichever test is current instead of finishing a test of its own. A dotted suite that the
 * repository maps to a test is handled as an individual test, and SuiteFinished tells such suites
 * from fixtures by comparing the current test with the current suite.
 */
using System;
using System.Linq;
using NUnit.Core;
using nCrunch.Common;
using nCrunch.TestExecution;
using EventListener = NUnit.Core.EventListener;
using nCrunch.Common.Logging;
using ExecutedTest = nCrunch.TestExecution.ExecutedTest;
using NUnitTestResult = NUnit.Core.TestName;
using TestName = NUnit.Core.TestName;

namespace nCrunch.Module.NUnit.Integration
{
    internal class NUnitImplicitListener : NUnitListener
    {
        public NUnitImplicitListener(INUnitTestRepository testRepository, TestExecutionMonitor monitor, TestTaskOutput output, TestExecutionMapSet testExecutionMapSet, bool considerInconclusiveTestsAsPassing) : base(testRepository, monitor, output, testExecutionMapSet, considerInconclusiveTestsAsPassing)
        {
        }

        public override void TestStarted(TestName testName)
        {
            doWithExceptionHandlingAndLock(() =>
            {
                // For example "Ns.Fixture.Method(1,2)" only writes a header, while
                // "Ns.Fixture.Method" goes through doTestStarted and gets its own record.
                if (testIsTestCaseOrParameterizedSuite(testName))
                    testCaseTestStarted(testName);
                else
                    doTestStarted(testName);
            });
        }

        public override void TestFinished(TestResult result)
        {
            doWithExceptionHandlingAndLock(() =>
            {
                if (testIsTestCaseOrParameterizedSuite(result.Test.TestName))
                    testCaseTestFinished(result);
                else
                    doTestFinished(result);
            });
        }

        public override void SuiteStarted(TestName testName)
        {
            doWithExceptionHandlingAndLock(() =>
            {
                // Check if this test suite is actually part of an
                // auto namespace suite (which has no dots in its
                // name).  If it is, and it's in the list of tests
                // to run, then we know it's an individual test and
                // we can skip past the fixture begun/finished steps.

                if (testName.FullName.Contains('.') &&
                    GetNCrunchTestName(testName.FullName, null) != null)
                    doTestStarted(testName);
                else if (testIsTestCaseOrParameterizedSuite(testName))
                    parameterizedSuiteStarted(testName);
                else
                    doSuiteStarted(testName);
            });
        }

        public override void SuiteFinished(TestResult result)
        {
            doWithExceptionHandlingAndLock(() =>
            {
                // A SetUpFixture error has already been applied to all known tests, so nothing
                // else is done for this result.
                if (checkForSetUpFixtureFailure(result))
                    return;

                // Reference comparison: after a suite was started as a test, _currentTest differs
                // from _currentSuite, which sends its finish to doTestFinished.
                if (_currentTest != _currentSuite)
                    // If this is not our current test, then we are considering
                    // it an exhibit of a namespaced auto suite, which is
                    // really an individual test object
                    doTestFinished(result);
                else
                {
                    if (testIsTestCaseOrParameterizedSuite(result.Test.TestName))
                        parameterizedSuiteFinished(result);
                    else
                        doSuiteFinished(result);
                }
            });
        }

        private bool testIsTestCaseOrParameterizedSuite(TestName testName)
        {
            // Only the last character is checked, so any name ending in ')', such as
            // "Ns.Fixture.Method(\"a\")", counts as a test case or parameterized suite.
            return testName.FullName.EndsWith(")");
        }

        private void testCaseTestStarted(TestName testName)
        {
            log("TestCaseStarted: {0}", testName);
            // When the base listener has redirected the console to a test's buffer, this header
            // lands in that test's captured output, separating each case's output.
            Console.Write(testName.FullName + ":\n\n");
        }

        private void testCaseTestFinished(TestResult result)
        {
            log("TestCaseFinished: {0}", result.Test.TestName);

            // A stack trace marks a failing case; passing cases add nothing to the current test.
            if (!string.IsNullOrEmpty(result.StackTrace))
            {
                var exceptionString = getExceptionStringFromResult(result);
                // Failures are recorded on the test that is current, so several failing cases
                // accumulate exceptions on the same record.
                _currentTest.AddException(exceptionString);
            }
            // Blank lines close the case's block in the captured output.
            Console.Write("\n\n");
        }

        private void parameterizedSuiteStarted(TestName testName)
        {
            log("ParameterizedSuiteStarted: {0}", testName);
            Console.Write(testName.FullName + ":\n\n");
        }

        private void parameterizedSuiteFinished(TestResult result)
        {
            log("ParameterizedSuiteFinished: {0}", result.Test.TestName);

            // Uses the same rule as a test case: a failure becomes an exception on the current
            // test rather than a result of its own.
            if (!string.IsNullOrEmpty(result.StackTrace))
            {
                var exceptionString = getExceptionStringFromResult(result);
                _currentTest.AddException(exceptionString);
            }
            Console.Write("\n\n");
        }
    }
}
