/*
 * Tracks one test while it runs. It starts and stops monitoring, swaps the coverage recorder's
 * execution maps in and out, and gathers output written from any thread. It also resolves the
 * test's timeout. When the test finishes, it writes the result, time, exceptions and output into
 * the ExecutedTest and merges the coverage maps into the shared set. The expected sequence is
 * Start, then any number of Discontinue and Continue pairs, then one of Finish, FinishWithTimeout
 * or FinishWithRelatedTestTimeout. The coverage recorder is reached through a static member, so
 * only one test's maps are active in it at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestExecution
{
    public class ExecutingTest
    {
        private readonly TestExecutionMapSet _testExecutionMapSet;
        private readonly ExecutedTest _test;
        private readonly TestExecutionMonitor _monitor;
        /// <summary>
        /// Every read and write of this buffer happens under lock on the buffer itself, so output
        /// may arrive from several threads.
        /// </summary>
        private readonly StringBuilder _testOutput = new StringBuilder();

        /// <summary>
        /// Null until Start runs. While the test is discontinued, this field holds the maps that
        /// were pulled off the recorder.
        /// </summary>
        private TestExecutionMap[] _executionMaps;
        private ResolvedTimeout _resolvedTimeout;
        /// <summary>
        /// Created only when a snapshot storage path is configured. It is disposed and cleared when
        /// the test finishes.
        /// </summary>
        private RuntimeSharedMemory _rdiSharedLogState;

        public ExecutingTest(TestExecutionMonitor monitor, TestExecutionMapSet testExecutionMapSet, ExecutedTest test)
        {
            _monitor = monitor;
            _testExecutionMapSet = testExecutionMapSet;
            _test = test;

            FilesAccessed = new List<FilePath>();
            RdiWritePosition = RdiWriterPosition.Default;
        }

        public void Start()
        {
            StartTime = DateTime.Now;
            _test.WasRunWithDebuggerAttached = Debugger.IsAttached;

            // A second Start reuses the maps already built rather than creating new ones.
            if (_executionMaps == null)
                _executionMaps = _testExecutionMapSet.CreateExecutionMapsForTest(_test.TestName);

            TestCoverageEventListener.ExecutionDataRecorder.SetExecutionMaps(_executionMaps);

            _monitor.StartMonitoringTest(this);

            if (_monitor.EnvironmentConfig.RdiSnapshotStoragePath != null && _rdiSharedLogState == null)
                _rdiSharedLogState = RdiSession.CreateSharedLogState(_test.TestName.UniqueId);
        }

        public void Continue()
        {
            // Stays true once a debugger has been seen attached at any point in the run.
            _test.WasRunWithDebuggerAttached = Debugger.IsAttached || _test.WasRunWithDebuggerAttached;
            TestCoverageEventListener.ExecutionDataRecorder.SetExecutionMaps(_executionMaps);
            _monitor.StartMonitoringTest(this);
        }

        public void Discontinue()
        {
            // Takes this test's maps off the shared recorder so that another test's maps can be
            // installed; Continue puts them back.
            _executionMaps = TestCoverageEventListener.ExecutionDataRecorder.PullExecutionMaps();
            _monitor.StopMonitoringTest(this);
        }

        public List<FilePath> FilesAccessed { get; private set; }

        public TestName TestName { get { return _test.TestName; } }
        public ClassMethodSignature ClassMethod { get { return _test.ClassMethod; } }
        public string LongDisplayName { get { return _test.LongDisplayName; } }
        public DateTime StartTime { get; private set; }
        public Timeout FrameworkTimeout { get { return _test.FrameworkTimeout; } }
        public Dictionary<string, string> SettingOverrides { get { return _test.SettingOverrides; } }

        public string RdiStorageId { get { return _test.RdiStorageId; } set { _test.RdiStorageId = value; } }
        public string RdiSessionId { get; set; }
        public RdiWriterPosition RdiWritePosition { get; set; }

        public ResolvedTimeout Timeout
        {
            get
            {
                // Resolved once and cached. A timeout set by the framework wins. Otherwise the
                // resolver's value for the class method is used, and failing that the default
                // function. For example, a framework timeout of 5000 gives a Value of 5000 with
                // IsEnforcedByFramework set to true.
                if (_resolvedTimeout == null)
                {
                    if (FrameworkTimeout.IsSet)
                    {
                        _resolvedTimeout = new ResolvedTimeout
                        {
                            Value = FrameworkTimeout.InMilliseconds,
                            IsEnforcedByFramework = true
                        };
                    }
                    else
                    {
                        _resolvedTimeout = (_monitor.TimeoutResolver.GetTestTimeout(ClassMethod) ??
                                            new ResolvedTimeout
                                            {
                                                Value = _monitor.DefaultTimeoutResolutionFunc(TestName),
                                                IsEnforcedByFramework = false
                                            });
                    }
                }

                return _resolvedTimeout;
            }
        }

        public void FinishWithTimeout(TestTaskOutput output, string timedOutThreadStackTrace)
        {
            var exceptionOutput = string.Format("\r\n\r\nTimeout of {0} expired", Timeout.Value);

            if (timedOutThreadStackTrace != null)
                exceptionOutput += "\r\n\r\nStack trace at point of timeout:\r\n\r\n" + timedOutThreadStackTrace;

            // The recorded time is the timeout itself; a 30000 ms timeout records 30 seconds.
            var elapsedTime = new TimeSpan(0, 0, 0, 0, Timeout.Value);

            _test.TestExecutionTime = elapsedTime;
            // Passing addExecutionTime false means Finish adds time only when none is recorded.
            // The time was set just above, so it is not added twice.
            Finish(false, exceptionOutput, elapsedTime, writeExceptionToOutput: true, addExecutionTime: false);

            Logger.LogLine("Test has timed out: " + TestName + " (" + Timeout.Value + "ms)");

            // If this is a child test, make the owning fixture also fail.
            if (!TestName.IsFixtureTest)
            {
                // A child test's fixture is looked up by name in the task output and marked failed
                // with a short trace message.
                var fixtureTest = output.GetTestByName(TestName.TestFixtureName);
                fixtureTest.Result = ExecutedTest.ExecutionResult.Fail;
                fixtureTest.TraceOutput = "Child test timed out";
            }
        }

        /// <summary>
        /// Only merges the maps already held and marks the test failed. It does not stop
        /// monitoring, pull maps or collect output.
        /// </summary>
        public void FinishWithRelatedTestTimeout(TestTaskOutput output)
        {
            _testExecutionMapSet.MergeWithTestExecutionMaps(_executionMaps);
            _test.WasRunWithDebuggerAttached = Debugger.IsAttached || _test.WasRunWithDebuggerAttached;
            _test.Result = ExecutedTest.ExecutionResult.Fail;
            cleanUpSharedLogState();
        }

        public void Finish(bool isSuccess, string exceptionString, TimeSpan executionTime, bool writeExceptionToOutput = true, bool addExecutionTime = true)
        {
            _monitor.MarkTestAsExecutionAllComplete(this);

            // A negative duration is clamped to zero before it is added.
            if (executionTime < TimeSpan.Zero)
                executionTime = TimeSpan.Zero;

            _monitor.StopMonitoringTest(this);

            // Only NotRun or Pass is overwritten. A Fail, Aborted or Inconclusive result set
            // earlier, for example by HandleException, survives even when isSuccess is true.
            if ((_test.Result == ExecutedTest.ExecutionResult.NotRun) || (_test.Result == ExecutedTest.ExecutionResult.Pass))
                _test.Result = isSuccess ? ExecutedTest.ExecutionResult.Pass : ExecutedTest.ExecutionResult.Fail;

            // With addExecutionTime false, time is stored only if nothing has been recorded so
            // far.
            if (addExecutionTime || (_test.TestExecutionTime == TimeSpan.Zero))
            {
                _test.TestExecutionTime = _test.TestExecutionTime.Add(executionTime);
                Logger.LogLine("Logged total execution time of test '" + _test.TestName + "' as " + _test.TestExecutionTime);
            }

            _test.ExceptionWording = ExceptionWordingFactory.CreateUsingCurrentUICulture();
            _test.WasRunWithDebuggerAttached = Debugger.IsAttached || _test.WasRunWithDebuggerAttached;
            _test.WorkspaceFilesAccessed = FilesAccessed;

            // A non-empty exception string is both appended to the output and parsed into the
            // exception list.
            if (exceptionString != null && exceptionString.Length > 0)
            {
                if (writeExceptionToOutput)
                    WriteToOutput(exceptionString);

                _test.Exceptions.Add(ParsedException.Parse(exceptionString, _test.TestName));
            }

            var outOfMemory = _test.Exceptions.Any(e => e.UnparsedExceptionString.StartsWith("System.OutOfMemoryException"));

            // If the exceptions thrown indicate that the process is out of memory, free up any memory we have claimed in case NCrunch needs it to complete this task.
            if (outOfMemory)
                GC.Collect();

            try
            {
                lock (_testOutput)
                {
                    // Appends to any trace already present and empties the buffer, so a later call
                    // will not copy the same text again.
                    _test.TraceOutput += _testOutput.ToString();
                    _testOutput.Length = 0;
                }
            }
            catch (OutOfMemoryException)
            {
                // Replaces the trace rather than appending to it, keeping only the notice and the
                // exception text.
                _test.TraceOutput =
                    "NCrunch was unable to collect the trace output from this test because there was not enough memory available in the test environment.\r\n\r\n" +
                    (exceptionString ?? string.Empty);
            }

            // Final GC after any output that has been thrown away.
            if (outOfMemory)
                GC.Collect();

            // Pulls the maps off the recorder before merging, so the shared set receives this
            // test's final coverage.
            _executionMaps = TestCoverageEventListener.ExecutionDataRecorder.PullExecutionMaps();
            _testExecutionMapSet.MergeWithTestExecutionMaps(_executionMaps);
            cleanUpSharedLogState();
        }

        /// <summary>
        /// Can be called more than once; after the first call the field is null and nothing more
        /// happens.
        /// </summary>
        private void cleanUpSharedLogState()
        {
            if (_rdiSharedLogState != null)
                _rdiSharedLogState.Dispose();
            _rdiSharedLogState = null;
        }

        public void HandleException(Exception ex)
        {
            HandleException(ex.ToString());
        }

        public void HandleException(string exceptionString)
        {
            // Marks the test failed at once, so a later Finish that reports success keeps Fail.
            _test.Result = ExecutedTest.ExecutionResult.Fail;
            AddException(exceptionString);
        }

        public void AddException(string exceptionString)
        {
            // Echoes the exception to the console as well as recording it.
            Console.Write(exceptionString + "\r\n");
            _test.Exceptions.Add(ParsedException.Parse(exceptionString, _test.TestName));
        }

        public void PrependToOutput(string text)
        {
            lock (_testOutput)
            {
                // Inserts the text ahead of everything buffered so far.
                _testOutput.Insert(0, text);
            }
        }

        public void WriteToOutput(string text)
        {
            lock (_testOutput)
            {
                _testOutput.Append(text);
            }
        }
    }
}
