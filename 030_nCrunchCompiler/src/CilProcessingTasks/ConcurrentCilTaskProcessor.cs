/*
 * Runs a list of CIL processing tasks on the reserved worker threads plus the calling thread. All
 * threads take tasks from one shared list under a lock. The last thread to find the list empty
 * signals an event that the caller waits on. After that, the first-run check for a stored error
 * happens, and then each task's timing data is merged into the output's tracker.
 */
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Threading;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Compiler.Cil;
using Logger = nCrunch.Common.Logging.Logger;

namespace nCrunch.Compiler.CilProcessingTasks
{
    public class ConcurrentCilTaskProcessor
    {
        /// <summary>
        /// This list is the shared work queue. Workers empty it, so it must only be read or changed
        /// while holding _lockHandle.
        /// </summary>
        private List<ICilProcessingTask> _tasks;
        private IBuiltAssembly _builtAssembly;
        private ComponentInstrumentationParameters _instrumentationParameters;
        private BuildOutput _output;
        /// <summary>
        /// Counts the threads still taking work, including the calling thread, and is changed only
        /// under the lock.
        /// </summary>
        private int _activeThreads;
        private ManualResetEvent _tasksCompletedEvent;
        /// <summary>
        /// Only one error is kept, so when several tasks fail, the last one to store its error
        /// wins.
        /// </summary>
        private System.Exception _error;
        private CilSession _session;
        private readonly object _lockHandle = new object();

        public ConcurrentCilTaskProcessor(List<ICilProcessingTask> tasks, IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output)
        {
            _tasks = tasks;
            _builtAssembly = builtAssembly;
            _instrumentationParameters = instrumentationParameters;
            _output = output;
        }

        public void ProcessTasks(IReservedCapacity reservedBackgroundCapacity)
        {
            // The caller's session is captured here so that every worker thread can set it as its
            // own current session.
            _session = CilSession.Current;

            // Every task gets a fresh tracker before any thread starts, because each worker makes
            // that tracker current while running the task.
            foreach (var task in _tasks)
                task.PerfTracker = new PerfTracker();

            // A copy is taken because the workers empty _tasks, and the trackers still have to be
            // merged afterwards.
            var tasks = _tasks.ToArray();

            // NOTE: We can't use the multithreading pool here because it's already being
            // used to process the files. When one CIL assembly is being processed and the
            // pool has no spare capacity the instrumentation tasks below would hang. We
            // have to ensure we always have at least 1 extra thread available, so we can
            // only use the threads beyond co-piler capacity to take advantage of extra
            // thread capacity.

            _tasksCompletedEvent = new ManualResetEvent(false);

            var threadFactory = ServiceLocator.Get<IThreadFactory>();
            // The extra one counts the calling thread, which also runs processTask. For example, 2
            // available threads gives a count of 3: two created threads plus the caller.
            _activeThreads = reservedBackgroundCapacity.AvailableThreads + 1;
            for (var i = 0; i < reservedBackgroundCapacity.AvailableThreads; i++)
                threadFactory.CreateThread(processTask, "CILTaskProcessor", reservedBackgroundCapacity.ReservedCores);
            processTask();

            // Blocks until the last thread has found the queue empty, so every task has finished
            // or failed.
            _tasksCompletedEvent.WaitOne();

            // A failed task does not stop the others, which still run. The stored error is
            // rethrown only as a new exception carrying its text.
            if (_error != null)
                throw new System.Exception(_error.ToString());

            foreach (var task in tasks)
                _output.PerfTracker.AddTrackedPerfDataToContext(task.PerfTracker);
        }

        private void processTask()
        {
            CilSession.Current = _session;

            while (true)
            {
                ICilProcessingTask task;

                lock (_lockHandle)
                {
                    // Tasks are taken from the front, so they start in list order, though their
                    // finishing order depends on the threads.
                    if (_tasks.Count > 0)
                    {
                        task = _tasks[0];
                        _tasks.RemoveAt(0);
                    }
                    else
                    {
                        // Only the thread that drops the count to zero sets the event. The thread
                        // then exits without taking more work.
                        _activeThreads--;
                        if (_activeThreads == 0)
                            _tasksCompletedEvent.Set();
                        return;
                    }
                }

                try
                {
                    PerfTracker.Current = task.PerfTracker;
                    task.ProcessTask(_builtAssembly, _instrumentationParameters, _output);
                }
                catch (System.Exception ex)
                {
                    // The exception is stored and logged rather than rethrown, so this thread goes
                    // on to take the next task.
                    _error = ex;
                    Logger.LogLine(LogVerbosity.Verbose, "ERROR: " + ex.ToString());
                }
            }
        }
    }
}
