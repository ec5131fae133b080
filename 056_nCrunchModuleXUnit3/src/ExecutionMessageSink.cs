/*
 * Turns xUnit v3 execution messages into NCrunch test results. OnMessage holds the execution
 * monitor's lock while it dispatches each message, by interface name, to a handler. The handlers
 * share mutable state: the current fixture, the current test case and that case's pass/fail
 * status. The expected order is class starting, then for each case a starting message, pass,
 * failure or skip messages, and a finished message, and finally class finished. A finished case
 * hands _currentTest back to the fixture, and the fixture end clears both. The assembly-finished
 * message releases WaitUntilExecutionComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Logging;
using System.Reflection;
using nCrunch.TestExecution;
using nCrunch.TestRuntime;
using TestCaseStarting = nCrunch.Module.XUnit3.ReflectionWrapper.TestCaseStarting;
using TestSkipped = nCrunch.Module.XUnit3.ReflectionWrapper.TestSkipped;
using TestResultMessage = nCrunch.Module.XUnit3.ReflectionWrapper.TestResultMessage;
using TestFailure = nCrunch.Module.XUnit3.ReflectionWrapper.TestFailure;
using ErrorMetadata = nCrunch.Module.XUnit3.ReflectionWrapper.ErrorMetadata;
using TestStarting = nCrunch.Module.XUnit3.ReflectionWrapper.TestStarting;
using TestCaseFinished = nCrunch.Module.XUnit3.ReflectionWrapper.TestCaseFinished;
using TestClassStarting = nCrunch.Module.XUnit3.ReflectionWrapper.TestClassStarting;
using TestClassMessage = nCrunch.Module.XUnit3.ReflectionWrapper.TestClassMessage;
using ErrorMetadata2 = nCrunch.Module.XUnit3.ReflectionWrapper.ErrorMetadata;
using TypeToInterfaceMap = nCrunch.Module.XUnit3.ReflectionWrapper.TypeToInterfaceMap;
using DynamicProxy = nCrunch.TestExecution.Reflection.DynamicProxy;

namespace nCrunch.Module.XUnit3
{
    public class ExecutionMessageSink : XunitMessageSink
    {
        public ExecutionMessageSink(DynamicProxy proxyMessageSink, TestExecutionMonitor monitor, TestExecutionMapSet mapSet, TestTaskOutput output, XUnit3TestNameRepository testNameRepository, bool considerInconclusiveTestsAsPassing)
        {
            // Callers hand this proxy, not the sink, to the runner; the proxy forwards calls back
            // to OnMessage.
            Proxy = proxyMessageSink.CreateProxyInstance(this);
            _monitor = monitor;
            _output = output;
            _mapSet = mapSet;
            _testNameRepository = testNameRepository;
            _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
        }

        public object Proxy { get; }

        public override bool OnMessage(object message)
        {
            // The whole dispatch runs under the monitor lock, so handlers never interleave with
            // each other or with other holders of that lock.
            using (var lockedMonitor = _monitor.Lock())
            {
                try
                {
                    LoggingHelper.LogDetailedLine("Received Xunit message: " + message);

                    // Checks run in this order and the first matching interface wins, so a message
                    // type implementing several of these interfaces is handled only by the
                    // earliest matching branch.
                    if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                        "Xunit.Sdk.ITestStarting"))
                    {
                        onTestStart(new TestStarting(message));
                    }
                    else if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), 
                        "Xunit.Sdk.ITestPassed"))
                    {
                         onTestPass(new TestResultMessage(message));
                    }
                    else if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), 
                        "Xunit.Sdk.ITestFailed"))
                    {
                        onTestFailWithOutput(new TestFailure(message));
                    }
                    else if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                        "Xunit.Sdk.ITestSkipped"))
                    {
                        onTestSkipped(new TestSkipped(message));
                    }
                    else if(TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), 
                        "Xunit.Sdk.ITestCaseStarting"))
                    {
                        onTestCaseStart(new TestCaseStarting(message));
                    }
                    else if(TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), 
                        "Xunit.Sdk.ITestCaseFinished"))
                    {
                        onTestCaseFinished(new TestCaseFinished(message));
                    }
                    else if(TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), 
                            "Xunit.Sdk.ITestCleanupFailure")
                        || TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                            "Xunit.Sdk.ITestMethodCleanupFailure")
                        || TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                            "Xunit.Sdk.ITestCaseCleanupFailure")
                        || TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                            "Xunit.Sdk.ITestCollectionCleanupFailure")
                    )
                    {
                        onTestFail(new ErrorMetadata(message));
                    }
                    else if(TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), 
                        "Xunit.Sdk.ITestClassStarting"))
                    {
                        onFixtureStart(new TestClassStarting(message));
                    }
                    else if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                        "Xunit.Sdk.ITestClassFinished"))
                    {
                        onFixtureEnd(new TestClassMessage(message));
                    }
                    else if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                        "Xunit.Sdk.ITestClassCleanupFailure"))
                    {
                        onFixtureFail(new ErrorMetadata2(message));
                    }
                    else if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(),
                        "Xunit.Sdk.ITestAssemblyFinished"))
                    {
                        // Releases WaitUntilExecutionComplete; messages whose interfaces are not
                        // listed here are ignored.
                        _executionCompleteWaitHandle.Set();
                    }
                }
                catch (System.Exception ex)
                {
                    // Handler exceptions, such as an unexpected test ID or mismatched failure
                    // arrays, are logged and swallowed, and true is still returned so the run
                    // continues.
                    ServiceLocator.Get<ITestErrorLogger>().LogException(ex);
                }
            }
            return true;
        }

        private void onTestCaseStart(TestCaseStarting message)
        {
            // Used to log the test as inconclusive if the test terminated uncleanly.
            _currentTest.Discontinue();

            // The unique ID must have been registered in the name repository; an unknown ID
            // throws, and OnMessage logs it.
            var testName = _testNameRepository.GetTestNameForTest(message.UniqueID);
            if (testName == null)
                throw new Exception(
                    $"Tried to execute a test that was not expected to be executed: {message.TestCaseDisplayName} with ID {message.UniqueID}");
            var test = _output.GetTestByName(testName);
            // When the output has no such test, _currentTest is left as it was and no case is
            // started.
            if (test != null)
            {
                _currentTest = new ExecutingTest(_monitor, _mapSet, test);
                _currentTestCaseStartTime = DateTime.Now;
                // Null means no pass or failure has been seen yet for this case.
                _currentTestCaseSuccess = null;
                _currentTest.Start();
            }
        }

        private void onTestStart(TestStarting message)
        {
        }

        private void onTestPass(TestResultMessage message)
        {
            // When using a custom partitioner that assigns test methods on a theory to different buckets,
            // the tests that pass are done so before they can be marked as failed. This will cause the test
            // to show in the NCrunch UI as passing even though there is.
            if (!_currentTestCaseSuccess.HasValue)
                _currentTestCaseSuccess = true;

            _currentTest.WriteToOutput(message.Output);
        }

        private void handleFailure(string[] messages, string[] stackTraces, string[] exceptionTypes)
        {
            // The three arrays are parallel, one entry per exception, so their lengths must match
            // or nothing is recorded.
            if (messages.Length != stackTraces.Length || exceptionTypes.Length != stackTraces.Length)
                throw new Exception("Message/stacktrace/exceptionTypes count mismatch in Xunit results");

            // Each entry becomes 'type: message', then CRLF, then the stack trace, e.g.
            // 'System.InvalidOperationException: bad state' followed by its frames.
            for (var i = 0; i < messages.Length; i++)
                _currentTest.AddException(exceptionTypes[i] + ": " + messages[i] + "\r\n" + stackTraces[i]);
        }

        private void onTestFailWithOutput(TestFailure message)
        {
            // Set before the exceptions are added, so the case stays marked failed even if
            // handleFailure throws on mismatched arrays.
            _currentTestCaseSuccess = false;
            _currentTest.WriteToOutput(message.Output);
            handleFailure(message.Messages, message.StackTraces, message.ExceptionTypes);
        }

        private void onTestFail(ErrorMetadata message)
        {
            _currentTestCaseSuccess = false;

            handleFailure(message.Messages, message.StackTraces, message.ExceptionTypes);
        }

        private void onFixtureFail(ErrorMetadata message)
        {
            // Only the fixture flag is cleared; the exceptions go to whatever _currentTest is,
            // which between test cases is the fixture itself.
            _currentFixtureSuccess = false;
            
            handleFailure(message.Messages, message.StackTraces, message.ExceptionTypes);
        }
        
        private void onTestSkipped(TestSkipped message)
        {
            // Leaves _currentTestCaseSuccess untouched, so unless a pass or failure also arrives,
            // the inconclusive setting decides the outcome when the case finishes.
            _currentTest.WriteToOutput("\r\n\r\nNCrunch: This test reported an inconclusive result.  You can adjust whether NCrunch should treat this result as a pass by using the 'Consider inconclusive tests as passing' NCrunch project-level configuration setting.\r\n\r\n" + message.Reason);
        }
        
        private void onTestCaseFinished(TestCaseFinished message)
        {
            // An unknown case ID throws before any result is recorded.
            if (_testNameRepository.GetTestNameForTest(message.TestCaseUniqueID) == null) 
                throw new Exception($"Tried to finish a test that was not expected to be executed with ID {message.TestCaseUniqueID}");
            
            // A case with no pass or fail message, for example one that was only skipped, passes
            // only when inconclusive tests are configured to count as passing.
            if (!_currentTestCaseSuccess.HasValue)
                _currentTestCaseSuccess = _considerInconclusiveTestsAsPassing;

            // The duration is wall-clock time since onTestCaseStart recorded the start.
            _currentTest.Finish(_currentTestCaseSuccess.Value,
                null, 
                DateTime.Now - _currentTestCaseStartTime,
                true,
                true);

            // Sends output and exceptions that arrive between cases to the fixture again, and
            // resumes it.
            _currentTest = _currentFixture;
            _currentTest.Continue();
        }

        private void onFixtureStart(TestClassStarting message)
        {
            // Maps the xUnit class name to NCrunch's fixture test name; a fixture missing from the
            // output is not started.
            var fixtureName = _testNameRepository.GetTestNameForFixtureByXunitName(message.TestClassName);
            var fixtureTest = _output.GetTestByName(fixtureName);
            if (fixtureTest != null)
            {
                // Registers the class unique ID because onFixtureEnd looks the fixture up by that
                // ID.
                _testNameRepository.AddFixtureUniqueId(fixtureTest.TestName, message.TestClassUniqueID);
                // Starts true and is cleared only by a class cleanup failure.
                _currentFixtureSuccess = true;
                _currentFixture = new ExecutingTest(_monitor, _mapSet, fixtureTest);
                _currentFixture.Start();
                _currentTest = _currentFixture;
            }
        }


        private void onFixtureEnd(TestClassMessage message)
        {
            var fixtureName = _testNameRepository.GetTestNameForFixtureByXunitUniqueId(message.TestClassUniqueID);
            if (fixtureName != null && _output.GetTestByName(fixtureName) != null)
            {
                var childTests = getAllTestsUnderFixture(fixtureName).ToArray();
                var childFixtureExecutionTime = getTotalExecutionTime(childTests);
                    
                // The fixture passes only if it had no class-level cleanup failure and no test
                // under it in the output has the Failed result.
                var allTestsDidntFail = _currentFixtureSuccess && !childTests.Any(x => x.Result == ExecutedTest.ExecutionResult.Failed);

                _currentTest.Finish(
                    allTestsDidntFail, 
                    allTestsDidntFail ? null : "Child test failed",
                    DateTime.Now - _currentFixture.StartTime - childFixtureExecutionTime, true, true);
                
                // Clears both so no later message is attributed to this fixture.
                _currentTest = _currentFixture = null;
            }
        }
        
        private static TimeSpan getTotalExecutionTime(IEnumerable<ExecutedTest> tests)
        {
            var total = TimeSpan.Zero;
            foreach(var t in tests)
                total += t.TestExecutionTime;
            return total;
        }
        
        /// <summary>
        /// Matches by fixture name across all tests in the output, not only those run since the
        /// fixture started.
        /// </summary>
        private IEnumerable<ExecutedTest> getAllTestsUnderFixture(TestName fixtureName) =>
            _output.Tests.Where(x => x.TestName.TestFixtureName == fixtureName);
        
        public void WaitUntilExecutionComplete() => 
            _executionCompleteWaitHandle.WaitOne();

        private readonly TestExecutionMonitor _monitor;
        private readonly TestTaskOutput _output;
        private readonly TestExecutionMapSet _mapSet;
        
        /// <summary>
        /// Target for output and exceptions: the running test case, or the fixture between cases.
        /// </summary>
        private ExecutingTest _currentTest;
        private ExecutingTest _currentFixture;

        private XUnit3TestNameRepository _testNameRepository;
        private ManualResetEvent _executionCompleteWaitHandle = new ManualResetEvent(false);
        private DateTime _currentTestCaseStartTime;
        /// <summary>
        /// Three-state result of the current case: null until a pass or failure is seen, then true
        /// or false.
        /// </summary>
        private bool? _currentTestCaseSuccess;
        private bool _currentFixtureSuccess;
        private bool _considerInconclusiveTestsAsPassing;
    }
}
