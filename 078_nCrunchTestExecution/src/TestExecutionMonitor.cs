/*
 * Runs a batch of pending tests and watches whichever single test is executing at the moment.
 * PerformMonitoredTestExecution runs the supplied action under a timeout enforcer, then removes
 * the tests recorded as executed, and repeats until none remain or a pass makes no progress.
 * Callers bracket each test with StartMonitoringTest and StopMonitoringTest. Together these
 * redirect console and trace output to the test, track a perf activity, collect accessed files,
 * start and stop runtime data listening when a snapshot path is configured, and begin and end
 * timeout enforcement. _lockHandle guards the pruning and is the object that Lock and TryToLock
 * wrap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.TestExecution.TimeoutEnforcement;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.TestExecution
{
    public class TestExecutionMonitor
    {
        private readonly object _lockHandle = new object();
        /// <summary>
        /// Names recorded as finished by StopMonitoringTest, MarkTestAsExecuted or
        /// MarkChildTestsAsFailed. Each pass of the run loop removes these names from TestsToRun.
        /// </summary>
        private readonly HashSet<TestName> _executedTests = new HashSet<TestName>();

        /// <summary>
        /// The one test being monitored, or null between tests. Output from the redirected console
        /// and trace streams is routed to it.
        /// </summary>
        private ExecutingTest _test;
        private readonly TestTaskOutput _output;
        /// <summary>
        /// Non-null only while redirection is active, so it serves as the guard against redirecting
        /// twice.
        /// </summary>
        private TextWriter _originalConsoleOutput;
        private TextWriter _originalConsoleError;
        private RedirectingTraceListener _textListener;
        private ListeningWriter _outputListener;
        private readonly ITimeoutEnforcer _timeoutEnforcer;
        private readonly TestEnvironmentConfig _environmentConfig;

        public ITestTimeoutResolver TimeoutResolver { get; }

        public Func<TestName, int> DefaultTimeoutResolutionFunc { get; }

        public TestExecutionMonitor(TestEnvironmentConfig environmentConfig, IList<PendingTest> testsToRun, TestTaskOutput output, ITestTimeoutResolver timeoutResolver, IAbortTimeoutEnforcementAction abortTimeoutEnforcementAction, IIpcMessageProcessor ipcMessageProcessor, Func<TestName, int> defaultTimeoutResolutionFunc)
        {
            if (environmentConfig == null)
                throw new ArgumentNullException(nameof(environmentConfig));

            DefaultTimeoutResolutionFunc = defaultTimeoutResolutionFunc;

            _environmentConfig = environmentConfig;
            _output = output;
            TestsToRun = testsToRun;
            TimeoutResolver = timeoutResolver;

            _timeoutEnforcer = new TerminatingTimeoutEnforcer(this, ipcMessageProcessor, usePassiveLock: false);
        }

        public HashSet<ExecutingTest> TestsUnderExecution { get; } = new HashSet<ExecutingTest>();

        /// <summary>
        /// Example: of 10 pending tests, a pass records 6 as executed before the action returns,
        /// perhaps because enforcement cut it short. The next pass runs with the remaining 4. The
        /// working directory is captured before each pass and restored afterwards, because tests
        /// may change it.
        /// </summary>
        public void PerformMonitoredTestExecution(Action testExecutionAction)
        {
            while (TestsToRun.Count > 0)
            {
                var currentWorkingDirectory = Directory.GetCurrentDirectory();

                _timeoutEnforcer.ExecuteWithPossibleEnforcement(testExecutionAction);

                lock (_lockHandle)
            {
                Directory.SetCurrentDirectory(currentWorkingDirectory);

                    var originalTestsToRunCount = TestsToRun.Count;

                    var remainingTestsToRun = new List<PendingTest>();

                foreach (var pendingTest in TestsToRun)
                {
                        if (!_executedTests.Contains(pendingTest.TestName))
                            remainingTestsToRun.Add(pendingTest);
                    }

                    TestsToRun = remainingTestsToRun;

                    // An unchanged count means no pending test was recorded as executed during
                    // this pass.
                    if (originalTestsToRunCount == TestsToRun.Count)
                        break; // Avoid endless loop if we didn't accomplish anything on the previous run
                }
            }
        }

        public TestEnvironmentConfig EnvironmentConfig => _environmentConfig;

        public IList<PendingTest> TestsToRun { get; private set; }

        public TestTaskOutput TestTaskOutput => _output;

        /// <summary>
        /// Only one test may be monitored at a time. Monitoring starts in this order: perf
        /// tracking, then making the test current and adding it to TestsUnderExecution, then
        /// redirecting output, then clearing the file access record so that only this test's
        /// accesses are collected, then starting runtime data listening. Timeout enforcement begins
        /// last.
        /// </summary>
        public void StartMonitoringTest(ExecutingTest test)
        {
            if (_test != null)
                throw new TestExecutionException($"Cannot start monitoring test '{test.TestName}' - test {_test.TestName} is still being monitored");

            _output.PerfTracker.StartTrackingActivity("Execute " + test.LongDisplayName);
            Logger.LogLine("Now monitoring execution of: " + test.TestName);

            _test = test;

            TestsUnderExecution.Add(test);

            startOutputRedirection();

            FileSystemAccessMonitor.ClearAccessedFiles();

            if (_environmentConfig.RdiSnapshotStoragePath != null)
            {
                // The ids are created once per test. The storage id is the session GUID string
                // without its dashes. A later monitoring session for the same test reuses both ids
                // and passes the saved RdiWritePosition to the listener.
                if (test.RdiStorageId == null)
                {
                    test.RdiSessionId = Guid.NewGuid().ToString();
                    test.RdiStorageId = test.RdiSessionId.Replace("-", "");
                }

                RdiEventListener.StartListening(_environmentConfig.RdiSnapshotStoragePath.GetDirectory(test.RdiStorageId).AbsolutePath,
                                                test.RdiSessionId,
                                                _environmentConfig.RdiConfig,
                                                test.SettingOverrides,
                                                test.RdiWritePosition,
                                                _environmentConfig.RdiDataCapturerSet,
                                                _environmentConfig.RdiTypeHandlingStrategyIndex);
            }

            _timeoutEnforcer.BeginEnforcement(test);
        }

        /// <summary>
        /// Does nothing if no test is being monitored, and throws if a different test is current.
        /// _test is cleared before output redirection ends, so anything written in between is not
        /// passed to any test or checked for background exceptions.
        /// </summary>
        public void StopMonitoringTest(ExecutingTest test)
        {
            if (_test == null)
                return;

            if (test != _test)
                throw new TestExecutionException($"Cannot stop monitoring test '{test.TestName}' while test '{_test.TestName}' is the one being monitored");

            Logger.LogLine("No longer monitoring execution of: " + test.TestName);

            _test = null;

            _timeoutEnforcer.EndEnforcement(test);

            _output.PerfTracker.StopTrackingActivity("Execute " + test.LongDisplayName, false);

            if (_environmentConfig.RdiSnapshotStoragePath != null)
            {
                RdiEventListener.StopListening();
                // Saves where the writer stopped, so the next listening session for this test can
                // be given that position.
                test.RdiWritePosition = RdiEventListener.WriterPosition;
            }

            _executedTests.Add(test.TestName);

            test.FilesAccessed.AddRange(FileSystemAccessMonitor.GetAndClearAccessedFiles());

            endOutputRedirection();
        }

        /// <summary>
        /// This is separate from StopMonitoringTest, so a test stays in TestsUnderExecution after
        /// monitoring stops until this is called.
        /// </summary>
        public void MarkTestAsExecutionAllComplete(ExecutingTest test)
        {
            TestsUnderExecution.Remove(test);
        }

        /// <summary>
        /// Each pending test whose fixture name equals the fixture test's name is recorded as
        /// executed, so the next prune removes it. Its output entry is marked Fail with zero
        /// execution time. GetTestByName must return an entry for every such name.
        /// </summary>
        public void MarkChildTestsAsFailed(ExecutingTest fixtureTest)
        {
            foreach (var testName in TestsToRun.Where(t => t.TestName.TestFixtureName == fixtureTest.TestName).Select(t => t.TestName))
            {
                _executedTests.Add(testName);
                var executedTest = _output.GetTestByName(testName);
                executedTest.TestExecutionTime = TimeSpan.Zero;
                executedTest.Result            = ExecutedTest.ExecutionResult.Fail;
            }
        }

        public void MarkTestAsExecuted(TestName test)
        {
            _executedTests.Add(test);
        }

        /// <summary>
        /// Lock and TryToLock wrap the same lock object and differ only in the flag passed to
        /// ExecutionMonitorLock.
        /// </summary>
        public ExecutionMonitorLock Lock()
        {
            return new ExecutionMonitorLock(_lockHandle, false);
        }

        public ExecutionMonitorLock TryToLock()
        {
            return new ExecutionMonitorLock(_lockHandle, true);
        }

        /// <summary>
        /// Console.Out, Console.Error and a trace listener all feed one ListeningWriter, so all
        /// three streams reach outputDataWritten.
        /// </summary>
        private void startOutputRedirection()
        {
            if (_originalConsoleOutput != null)
                throw new Exception("Output is already redirected");

            _outputListener = new ListeningWriter();
            _outputListener.OnDataWritten += outputDataWritten;

            _textListener = new RedirectingTraceListener(_outputListener);
            System.Diagnostics.Trace.Listeners.Add(_textListener);

            _originalConsoleOutput = Console.Out;
            _originalConsoleError = Console.Error;
            Console.SetOut(_outputListener);
            Console.SetError(_outputListener);
        }

        /// <summary>
        /// Clearing the saved writers is what lets the next startOutputRedirection pass its guard.
        /// </summary>
        private void endOutputRedirection()
        {
            System.Diagnostics.Trace.Listeners.Remove(_textListener);

            Console.SetOut(_originalConsoleOutput);
            Console.SetError(_originalConsoleError);
            _originalConsoleOutput = null;
            _originalConsoleError = null;
        }

        private void outputDataWritten(string data)
        {
            _test?.WriteToOutput(data);

            CheckTestOutputForBackgroundException(data);
        }

        /// <summary>
        /// Only acts while a test is being monitored, and only on a chunk that starts with the
        /// marker text. For example, the marker followed by "System.InvalidOperationException: x"
        /// passes "System.InvalidOperationException: x" to HandleException. A ThreadAbortException
        /// after the marker is ignored. Each write arrives as its own chunk, so the marker must
        /// begin a single write to be seen.
        /// </summary>
        public void CheckTestOutputForBackgroundException(string testOutput)
        {
            if (testOutput == null)
                return;

            if (_test != null && testOutput.StartsWith("An exception was thrown in the Task Environment: ") && !testOutput.StartsWith("An exception was thrown in the Task Environment: System.Threading.ThreadAbortException"))
            {
                _test.HandleException(testOutput.Substring("An exception was thrown in the Task Environment: ".Length, testOutput.Length - "An exception was thrown in the Task Environment: ".Length));
            }
        }

        /// <summary>
        /// Only Write(char), Write(string) and WriteLine(string) are overridden. Other TextWriter
        /// overloads fall back to the base class versions, which can end in per-character Write
        /// calls, so data may arrive one character per event.
        /// </summary>
        private class ListeningWriter : TextWriter
        {
            public delegate void DataWrittenHandler(string data);

            public override Encoding Encoding => Encoding.ASCII;

            public override void Write(char aChar)
            {
                OnDataWritten?.Invoke(aChar.ToString());
            }

            public override void Write(string aString)
            {
                OnDataWritten?.Invoke(aString);
            }

            public override void WriteLine(string value)
            {
                OnDataWritten?.Invoke(value + Environment.NewLine);
            }

            public event DataWrittenHandler OnDataWritten;
        }
    }
}
