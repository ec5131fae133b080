/*
 * Runs test batches on one dedicated thread created with a chosen COM apartment state, passing
 * work across through two auto-reset events. RunTests stores the parameters and framework in
 * fields, wakes the background thread and blocks until it signals back, then returns the output
 * left in _testOutput. The background loop waits, runs one batch and repeats without end. Calls
 * must not overlap, because the shared fields hold one request at a time.
 */
using System;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.TestExecution
{
    public class TestRunnerThread
    {
        /// <summary>
        /// The background thread waits on the first event and the caller on the second. Each Set
        /// releases one waiting thread and then the event resets itself.
        /// </summary>
        private readonly AutoResetEvent _backgroundThreadSignal = new AutoResetEvent(false);
        private readonly AutoResetEvent _foregroundThreadSignal = new AutoResetEvent(false);

        private TestTaskOutput _testOutput ;
        private TestExecutionParameters _parameters ;
        private ITestFrameworkRuntimeEnvironment _testFramework;
        private IIpcMessageProcessor _ipcMessageProcessor;

        private DirectoryPath _rdiSnapshotStoragePath;

        public TestRunnerThread(ApartmentState apartmentState, IIpcMessageProcessor ipcMessageProcessor, DirectoryPath rdiSnapshotStoragePath)
        {
            _ipcMessageProcessor = ipcMessageProcessor;
            _rdiSnapshotStoragePath = rdiSnapshotStoragePath;

            var thread = new Thread(backgroundThreadRun);
            thread.SetApartmentState(apartmentState);
            thread.Start();
        }

        private void backgroundThreadRun()
        {
            while (true)
            {
                _backgroundThreadSignal.WaitOne();
                doRunTests();
            }
        }

        private void doRunTests()
        {
            // The tracker is set before any tracked activity on this thread and cleared once the
            // batch ends.
            PerfTracker.Current = _parameters.PerfTracker;

            try
            {
                _testOutput = new TestTaskOutput(_parameters.TestsToRun, _parameters.PerfTracker);
                var mapSet = new TestExecutionMapSet(_parameters.ExecutionMaps);

                // A fresh recorder must exist before the framework runs, so coverage data from
                // this batch is not mixed with the last one.
                initialiseExecutionDataRecording();

                _testOutput.ComponentTestExecutionMaps = mapSet.Maps;

                Logger.LogLine(string.Format("Running {0} tests on background thread with ID {1} ", _parameters.TestsToRun.Count, Thread.CurrentThread.ManagedThreadId));

                // These are process-wide variables, so code under test can read the dimension and
                // priority of the current batch.
                Environment.SetEnvironmentVariable("NCrunch.DuplicatedDimension", _parameters.Dimensions);
                Environment.SetEnvironmentVariable("NCrunch.IsHighPriority", _parameters.IsHighPriority ? "1" : "0");

                // A failed configuration check has already marked every test as failed, so the run
                // is skipped.
                if (!configurationFileIsInvalid(_testOutput))
                {
                    _testFramework.RunTests(_testOutput, mapSet, _parameters, _ipcMessageProcessor);
                    Logger.LogLine("Instrumented test run complete");
                }
            }
            catch (Exception ex)
            {
                Logger.LogLine(ex.ToString());
                // The partial output is replaced by one built without the test list and carrying
                // only the exception text.
                _testOutput = new TestTaskOutput(_parameters.PerfTracker);
                _testOutput.InternalErrors.Add(ex.ToString());
            }

            PerfTracker.Current = null;

            // Errors gathered by the error logger are appended on both the success and the failure
            // path.
            foreach (var exception in ServiceLocator.Get<ITestErrorLogger>().LoggedExceptions)
            {
                _testOutput.InternalErrors.Add(exception.ToString());
            }

            // Signalling last ensures the caller reads the finished _testOutput.
            _foregroundThreadSignal.Set();
        }

        private void initialiseExecutionDataRecording()
        {
            var specifications = new ExecutionMapSpecification[_parameters.ExecutionMaps.Length];
            for (int i = 0; i < specifications.Length; i++)
            {
                // A null map leaves null in the matching slot, keeping the specification indexes
                // aligned with the maps.
                if (_parameters.ExecutionMaps[i] != null)
                {
                    specifications[i] = _parameters.ExecutionMaps[i].GetSpecification();
                }
            }

            TestCoverageEventListener.Reset();

            if (TestCoverageEventListener.ExecutionDataRecorder != null)
            {
                // The previous batch's recorder is disposed before being replaced.
                TestCoverageEventListener.ExecutionDataRecorder.Dispose();
            }

            TestCoverageEventListener.ExecutionDataRecorder = new SharedMemoryExecutionDataRecorder(specifications);

            // File access monitoring starts only when dependency tracking is requested and the
            // system is not Windows XP.
            if (_parameters.TrackFileDependencies && !ExecutionEnvironment.IsWindowsXP)
            {
                FileSystemAccessMonitor.StartMonitoring(_rdiSnapshotStoragePath);
            }
        }

        private bool configurationFileIsInvalid(TestTaskOutput testOutput)
        {
            try
            {
                PerfTracker.Current.TrackActivity("Initialise .NET configuration system", () =>
                {
                });
            }
            catch (Exception ex)
            {
                // Any exception fails every test, with the exception text as its trace output.
                foreach (var test in testOutput.Tests)
                {
                    test.TraceOutput = ex.ToString();
                    test.Result = ExecutedTest.ExecutionResult.Fail;
                }
                return true;
            }
            return false;
        }

        public TestTaskOutput RunTests(TestExecutionParameters parameters, ITestFrameworkRuntimeEnvironment testFramework)
        {
            // Both fields are written before the Set, so the background thread finds them in place
            // when it wakes.
            _parameters = parameters;
            _testFramework = testFramework;

            _backgroundThreadSignal.Set();
            _foregroundThreadSignal.WaitOne();
            return _testOutput;
        }
    }
}
