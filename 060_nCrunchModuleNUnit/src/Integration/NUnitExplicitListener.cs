/*
 * Handles NUnit listener callbacks for explicit test runs. Each callback runs inside
 * doWithExceptionHandlingAndLock from the base NUnitListener. Test start and finish events are
 * passed straight to the base handlers. Suite start and finish events are passed on only when the
 * suite maps to an nCrunch fixture name, and the output holds a fixture test under that name.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using NUnit.Core;
using TestName = NUnit.Core.TestName;

namespace nCrunch.Module.NUnit.Integration
{
    internal class NUnitExplicitListener : NUnitListener
    {
        public NUnitExplicitListener(INUnitTestRepository testRepository, TestExecutionMonitor monitor, TestTaskOutput output, TestExecutionMapSet testExecutionMapSet, bool considerInconclusiveTestsAsPassing)
            : base(testRepository, monitor, output, testExecutionMapSet, considerInconclusiveTestsAsPassing)
        {
        }

        public override void TestStarted(TestName testName)
        {
            doWithExceptionHandlingAndLock(() => doTestStarted(testName));
        }

        public override void TestFinished(TestResult result)
        {
            doWithExceptionHandlingAndLock(() => doTestFinished(result));
        }

        public override void SuiteStarted(TestName testName)
        {
            doWithExceptionHandlingAndLock(() =>
                {
                    // A suite whose NUnit name has no matching nCrunch fixture name returns null
                    // and is ignored. The same happens when the test found under that name is not
                    // a fixture test.
                    var fullSuiteTestName = GetNCrunchFixtureTestName(testName.FullName);
                    if (fullSuiteTestName == null)
                        return;

                    var startedSuite = _output.GetTestByName(fullSuiteTestName);
                    if (startedSuite != null && startedSuite.TestName.IsFixtureTest)
                        doSuiteStarted(testName);
                });
        }

        public override void SuiteFinished(TestResult result)
        {
            doWithExceptionHandlingAndLock(() =>
                {
                    // When checkForSetUpFixtureFailure returns true, the result has already been
                    // dealt with, and it is not reported as a fixture finish.
                    if (checkForSetUpFixtureFailure(result))
                        return;

                    var fullSuiteTestName = GetNCrunchFixtureTestName(result.Test.TestName.FullName);
                    if (fullSuiteTestName == null)
                        return;

                    var finishedSuite = _output.GetTestByName(fullSuiteTestName);
                    if (finishedSuite != null && finishedSuite.TestName.IsFixtureTest)
                        doSuiteFinished(result);
                });
        }
    }
}
