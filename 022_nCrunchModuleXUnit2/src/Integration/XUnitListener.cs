/*
 * Turns the message stream of an xUnit run into the runner's test lifecycle. Each test class
 * becomes a fixture test that starts and finishes around its cases, and each test case becomes an
 * executing test whose pass, failure, skip and output messages decide its result. _currentTest
 * points at the running case, or at the fixture between cases, and is where output and exceptions
 * go. Messages are handled one at a time under the monitor's lock, and the assembly-finished
 * message marks the sink complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

public class XUnitListener : XUnitMessageSink
{
    private readonly TestExecutionMonitor _monitor;
    private readonly TestTaskOutput _output;
    private readonly TestExecutionMapSet _mapSet;
    private readonly XUnitTestNameRepository _testNameRepository;
    private readonly bool _considerInconclusiveTestsAsPassing;

    /// <summary>
    /// The running case, or the fixture between cases; output and exceptions go to whichever it is
    /// and are dropped when it is null.
    /// </summary>
    private ExecutingTest _currentTest;
    private ExecutingTest _currentFixture;
    private DateTime _currentTestCaseStartTime;
    /// <summary>
    /// Null until a pass or failure arrives; a skip leaves it null, and onTestCaseFinished then
    /// resolves it from the inconclusive setting.
    /// </summary>
    private bool? _currentTestCaseSuccess;
    private bool _currentFixtureSuccess;

    public XUnitListener(TestExecutionMonitor monitor, TestTaskOutput output, TestExecutionMapSet mapSet, XUnitTestNameRepository testNameRepository, bool considerInconclusiveTestsAsPassing)
    {
        _monitor = monitor;
        _output = output;
        _mapSet = mapSet;
        _testNameRepository = testNameRepository;
        _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
    }

    public override bool OnMessage(IMessageSinkMessage message)
    {
        using (_monitor.Lock())
        {
            try
            {
                LoggingHelper.LogDetailedLine("Received Xunit message: " + message);

                switch (message)
                {
                    case ITestCaseStarting testCaseStarting:
                        onTestCaseStart(testCaseStarting);
                        break;
                    case ITestPassed testPassed:
                        onTestPass(testPassed);
                        break;
                    case ITestFailed testFailed:
                        // onTestFail receives only the failure information it shares with the
                        // cleanup failures below, so the failed test's output is written here.
                        _currentTest?.WriteToOutput(testFailed.Output);
                        onTestFail(testFailed);
                        break;
                    case ITestSkipped testSkipped:
                        onTestSkipped(testSkipped);
                        break;
                    case ITestCaseFinished testCaseFinished:
                        onTestCaseFinished(testCaseFinished);
                        break;
                    case ITestCleanupFailure _:
                    case ITestMethodCleanupFailure _:
                    case ITestCaseCleanupFailure _:
                    case ITestCollectionCleanupFailure _:
                        // Marks the current case failed and adds the exceptions to the current
                        // test, which after a case has finished is the fixture or null.
                        onTestFail((IFailureInformation)message);
                        break;
                    case ITestClassStarting testClassStarting:
                        onFixtureStart(testClassStarting);
                        break;
                    case ITestClassFinished testClassFinished:
                        onFixtureEnd(testClassFinished);
                        break;
                    case ITestClassCleanupFailure testClassCleanupFailure:
                        // Fails the fixture even when every child test passed.
                        _currentFixtureSuccess = false;
                        addExceptions(testClassCleanupFailure);
                        break;
                    case ITestAssemblyFinished _:
                        // Releases WaitUntilComplete.
                        MarkComplete();
                        break;
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<ITestErrorLogger>().LogException(ex);
            }
        }

        // Returning true keeps xUnit sending messages; exceptions are logged above instead of
        // reaching xUnit.
        return true;
    }

    private void onTestCaseStart(ITestCaseStarting message)
    {
        var testName = _testNameRepository.GetTestNameForTest(message.TestCase);
        // A case missing from the repository means xUnit ran a test that was never requested;
        // throwing here is logged by OnMessage.
        if (testName == null)
            throw new Exception("Tried to execute a test that was not expected to be executed: " + message.TestCase.DisplayName);

        var test = _output.GetTestByName(testName);
        // A name with no test in this task's output is ignored, leaving the current test
        // unchanged.
        if (test == null)
            return;

        // The class fixture is paused while its test case runs.
        _currentTest?.Discontinue();

        _currentTest = new ExecutingTest(_monitor, _mapSet, test);
        _currentTestCaseStartTime = DateTime.Now;
        // Cleared so the previous case's result does not carry into this one.
        _currentTestCaseSuccess = null;
        _currentTest.Start();
    }

    private void onTestPass(ITestPassed message)
    {
        // A theory case runs several tests; one failure is not undone by a later pass.
        if (!_currentTestCaseSuccess.HasValue)
            _currentTestCaseSuccess = true;

        _currentTest?.WriteToOutput(message.Output);
    }

    private void onTestFail(IFailureInformation failure)
    {
        _currentTestCaseSuccess = false;
        addExceptions(failure);
    }

    private void addExceptions(IFailureInformation failure)
    {
        // The three arrays are parallel, one entry per exception.
        for (var i = 0; i < failure.Messages.Length; i++)
            _currentTest?.AddException(failure.ExceptionTypes[i] + ": " + failure.Messages[i] + "\r\n" + failure.StackTraces[i]);
    }

    private void onTestSkipped(ITestSkipped message)
    {
        _currentTest?.WriteToOutput("\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.\r\n\r\n" + message.Reason);
    }

    private void onTestCaseFinished(ITestCaseFinished message)
    {
        // Nothing to finish when no case is current, for example after its start was ignored.
        if (_currentTest == null || _currentTest == _currentFixture)
            return;

        if (!_currentTestCaseSuccess.HasValue)
            _currentTestCaseSuccess = _considerInconclusiveTestsAsPassing;

        // The duration is wall-clock time since onTestCaseStart set the start time.
        _currentTest.Finish(_currentTestCaseSuccess.Value, null, DateTime.Now - _currentTestCaseStartTime, true, true);

        // Control returns to the fixture, or to null outside a tracked class, so later messages
        // attach there.
        _currentTest = _currentFixture;
        _currentTest?.Continue();
    }

    private void onFixtureStart(ITestClassStarting message)
    {
        var fixtureName = _testNameRepository.GetTestNameForFixtureByXunitName(message.TestClass.Class.Name);
        var fixtureTest = fixtureName == null ? null : _output.GetTestByName(fixtureName);
        // Unmapped classes, or those with no test in the output, are not tracked as fixtures.
        if (fixtureTest == null)
            return;

        _currentFixtureSuccess = true;
        _currentFixture = new ExecutingTest(_monitor, _mapSet, fixtureTest);
        _currentFixture.Start();
        _currentTest = _currentFixture;
    }

    private void onFixtureEnd(ITestClassFinished message)
    {
        if (_currentFixture == null)
            return;

        // Children are the non-fixture tests in the output whose fixture name is this fixture's.
        var childTests = _output.Tests.Where(t => !t.TestName.IsFixtureTest && t.TestName.TestFixtureName == _currentFixture.TestName).ToArray();
        var childExecutionTime = childTests.Aggregate(TimeSpan.Zero, (total, t) => total + t.TestExecutionTime);

        // The fixture passes only if no class cleanup failed and no child has a Fail result.
        var allTestsDidntFail = _currentFixtureSuccess && !childTests.Any(t => t.Result == ExecutedTest.ExecutionResult.Fail);

        // The fixture's time is its wall-clock span minus its children's: a 5 s class whose cases
        // took 1.5 s and 2 s reports 1.5 s.
        _currentFixture.Finish(allTestsDidntFail, allTestsDidntFail ? null : "Child test failed", DateTime.Now - _currentFixture.StartTime - childExecutionTime, true, true);

        // Both are cleared so messages between classes attach to no test.
        _currentTest = _currentFixture = null;
    }
}
