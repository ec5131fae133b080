using System.Threading;
using nCrunch.Client.Configuration;
using nCrunch.Client.Grid;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Core.Threading;
using Task = System.Threading.Tasks.Task;

namespace nCrunch.VSAddIn.TestHarness
{
    /// <summary>
    /// There is no way to formally wait for the core engine subsystems to complete their work, and so
    /// we use the heuristic of checking if there are any threads running or any messages in the queue.
    /// This is used primarily by the visual studio add-in tests to prevent processes from being killed
    /// while work is being performed as there is no definitive way to determine if the engine is idle.
    /// </summary>
    public class EngineStateMonitor
    {
        public const string CoreEngineWorkCompletedMessage = "CORE ENGINE WORK HAS BEEN COMPLETED";

        private ICoreMessageDispatcher _coreMessageDispatcher;
        private ManualResetEvent _taskQueuedEvent = new ManualResetEvent(false);
        private IThreadFactory _threadFactory;
        private ILogger _logger;

        public void StartMonitoringEngine()
        {
            _coreMessageDispatcher = ServiceLocator.Get<ICoreMessageDispatcher>();
            _threadFactory = ServiceLocator.Get<IThreadFactory>();
            // Thread counts from the factory are used as an activity signal by the monitor.
            _threadFactory.BeginTrackingThreads();
            EventRouter.SubscribeTo<TaskQueuedEvent>(tq => MarkTaskQueued());

            var thread = new Thread(MonitorEngineState);
            thread.Start();

            _logger = ServiceLocator.Get<ILogger>();
        }

        private void MarkTaskQueued()
        {
            _taskQueuedEvent.Set();
        }

        private void MonitorEngineState()
        {
            // Monitoring begins only after the first task is queued, so an engine that has not
            // started yet is not reported as finished.
            WaitForQueuedTask();

            int idleTimes = 0;
            while (true)
            {
                System.Threading.Thread.Sleep(500);
                if (!IsEngineActive())
                {
                    idleTimes++;
                    // Twenty consecutive idle checks at 500 ms apart means the engine must stay
                    // idle for about ten seconds; any active check in between restarts the count.
                    if (idleTimes == 20)
                    {
                        _logger.LogLine(CoreEngineWorkCompletedMessage);
                        // The event is cleared before waiting again, so the notice is logged only
                        // once per burst of work and the loop resumes only when another task is
                        // queued.
                        _taskQueuedEvent.Reset();
                        idleTimes = 0;
                        WaitForQueuedTask();
                    }
                }
                else
                {
                    // Idle checks must be consecutive, so any sign of activity starts the
                    // ten-second window over.
                    idleTimes = 0;
                }
            }
        }

        /// <summary>
        /// Engine work counts as active if there are tracked threads, queued or dispatching
        /// messages, or grid tasks in progress.
        /// </summary>
        private bool IsEngineActive()
        {
            if (_threadFactory.GetThreadCount() > 0) return true;
            if (_coreMessageDispatcher.MessagesExist) return true;
            if (_coreMessageDispatcher.DispatcherIsActive) return true;
            return ServiceLocator.Get<IGridClient>().GetNumberOfGridTasksInProgress() > 0;
        }

        private void WaitForQueuedTask()
        {
            bool itemWasSignalled = _taskQueuedEvent.WaitOne();
        }
    }
}
