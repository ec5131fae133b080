/*
 * Tracks whether the engine is starting, running, idle or shutting down from router events, and
 * builds status summaries for MCP tools. A queued or requeued task clears the completion flag and
 * resets a wait handle, and an engine-work-completed event sets both again. Callers that need to
 * wait must call BeginWaitingForWorkCompleted first. It registers a completion monitor if none
 * exists and returns true at once when the engine is idle; otherwise it resets the handle and
 * publishes the waiting event. WaitForWorkCompleted then blocks on that handle.
 */
using System;
using System.Linq;
using System.Threading;
using nCrunch.Client.Grid;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Client.UI.StatusIndicator;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core;
using nCrunch.Core.Events;

namespace nCrunch.Client.MCP
{
    public class McpEngineWatcher
    {
        private bool _isShuttingDown;
        private bool _workComplete;
        /// <summary>
        /// Starts true and is cleared by the first completion or queue event, or by an idle result
        /// in BeginWaitingForWorkCompleted; until then the state reads Starting.
        /// </summary>
        private bool _isStarting = true;
        /// <summary>
        /// Manual reset, so once set it stays signalled for every waiter until a task is queued or
        /// a new wait begins.
        /// </summary>
        private readonly ManualResetEvent _engineWorkCompleted = new ManualResetEvent(false);

        /// <summary>
        /// The setter changes only the flag and not the wait handle, so setting it true releases no
        /// waiters.
        /// </summary>
        public bool WorkComplete
        {
            get { return _workComplete; }
            set { _workComplete = value; }
        }

        public McpEngineWatcher()
        {
            EventRouter.SubscribeTo<ShuttingDownEvent>(shuttingDown);
            EventRouter.SubscribeTo<TaskQueuedEvent>(_ => taskQueuedOrRequeued());
            EventRouter.SubscribeTo<TaskRequeuedEvent>(_ => taskQueuedOrRequeued());
            EventRouter.SubscribeTo<EngineWorkCompletedEvent>(engineWorkCompleted);
        }

        private void engineWorkCompleted(EngineWorkCompletedEvent e)
        {
            _isStarting = false;
            _workComplete = true;
            _engineWorkCompleted.Set();
        }

        private void taskQueuedOrRequeued()
        {
            _workComplete = false;
            _engineWorkCompleted.Reset();
            _isStarting = false;
            // Publishes the waiting event with false, the opposite of the true that
            // BeginWaitingForWorkCompleted publishes.
            EventRouter.Publish(new SystemIsWaitingForEngineWorkCompletedEvent(false));
        }

        private void shuttingDown(ShuttingDownEvent e)
        {
            // Nothing here clears this flag, so ShuttingDown wins for the rest of this watcher's
            // life.
            _isShuttingDown = true;
        }

        public McpEngineStatusSummary CreateStatusSummary()
        {
            var snapshot = ServiceLocator.Get<ISnapshot>();
            var dataStore = ServiceLocator.Get<IModelDataStore>();
            var processingQueue = ServiceLocator.Get<IProcessingQueue>();
            var gridClient = ServiceLocator.Get<IGridClient>();
            var statusProjection = ServiceLocator.Get<IStatusIndicatorProjection>();
            var currentState = getCurrentState();

            // Fixture aggregate nodes are dropped once here, so every test count below uses the
            // same filtered array.
            var allExecutableTests = dataStore.AllTests
                .Where(t => !t.TestName.IsFixtureTest)
                .ToArray();

            return new McpEngineStatusSummary
            {
                CurrentState = currentState.ToString(),
                SolutionFilePath = snapshot.SolutionFilePath.AbsolutePath,
                LoadedProjectCount = snapshot.SnapshotComponents.Count,
                BuildFailureCount = dataStore
                    .GetAllComponents()
                    .Count(McpBuildMessageFilter.ProjectContainsReportableBuildErrors),
                ProcessedTaskCount = processingQueue.Tasks.Count(t => t.IsProcessed),
                TasksInProgressCount = processingQueue.GetTasksInProgress().Count,
                UnprocessedTaskCount = processingQueue.Tasks.Count(t => !t.IsProcessed),
                ExpectedTimeToClearWorkMilliseconds = timeSpanToMilliseconds(statusProjection.TimeRemaining),
                PassingTestCount = allExecutableTests.Count(t => t.HasRun && t.ExecutionOutput.IsPass && !t.IsOutOfDate.Value),
                FailingTestCount = allExecutableTests.Count(t => t.HasRun && t.ExecutionOutput.IsFail && !t.IsOutOfDate.Value),
                TotalTestCount = allExecutableTests.Length,
                PinnedTestCount = allExecutableTests.Count(t => t.IsPinned),
                UnexecutedTestCount = allExecutableTests.Count(t => !t.HasRun || t.IsOutOfDate.Value),
                ImpactedTestCount = allExecutableTests.Count(t => t.IsImpactedByActual),
                ActiveThreads = processingQueue.GetTasksInProgress().Count,
                ConnectedGridNodes = gridClient.GetActiveNodes().Count,
                ConfiguredGridNodes = gridClient.GetNodes().Count,
                EnabledGridNodes = gridClient.GetTotalNodeCount(),
                GridConnectionsInProgress = gridClient.ConnectionsAreInProgress(),
                GridProcessingCapacity = gridClient.GetTotalGridCapacity(),
                LocalProcessingAllowed = gridClient.IsLocalProcessingAllowed()
            };
        }

        private static long timeSpanToMilliseconds(TimeSpan timeSpan)
        {
            // Example: 1234.5 ms becomes 1234 because Convert.ToInt64 rounds halves to even, and
            // -250 ms becomes 0.
            return Math.Max(0, Convert.ToInt64(timeSpan.TotalMilliseconds));
        }

        public bool BeginWaitingForWorkCompleted()
        {
            // Registers a new EngineWorkCompletionMonitor only when neither completion service is
            // present, so repeated calls reuse the first one.
            if (getWorkCompletionState() == null)
                ServiceLocator.Instance.AddInstance<EngineWorkCompletionMonitor>(new EngineWorkCompletionMonitor());

            var currentState = getCurrentState();
            // An idle engine signals the handle at once, so a following WaitForWorkCompleted
            // returns true without blocking.
            if (currentState == McpEngineState.Idle)
            {
                _isStarting = false;
                _workComplete = true;
                _engineWorkCompleted.Set();
                return true;
            }

            if (getWorkCompletionState() != null)
                _workComplete = false;

            // After this reset, a completion signalled before the call no longer counts; only a
            // later EngineWorkCompletedEvent releases waiters.
            _engineWorkCompleted.Reset();
            EventRouter.Publish(new SystemIsWaitingForEngineWorkCompletedEvent(true));
            return false;
        }

        public bool WaitForWorkCompleted(int timeoutMilliseconds)
        {
            // Returns false on timeout; as with WaitOne, -1 waits without limit and 0 only tests
            // the current signal.
            return _engineWorkCompleted.WaitOne(timeoutMilliseconds);
        }

        private McpEngineState getCurrentState()
        {
            if (_isShuttingDown)
                return McpEngineState.ShuttingDown;

            // When a completion state service exists, it alone decides idleness and the cached
            // _workComplete flag is ignored; the flag is used only when no such service exists.
            var workCompletionState = getWorkCompletionState();
            if (workCompletionState != null)
            {
                if (workCompletionState.WorkIsCompleted)
                    return McpEngineState.Idle;

                return _isStarting ? McpEngineState.Starting : McpEngineState.Running;
            }

            if (_isStarting)
                return McpEngineState.Starting;

            return _workComplete ? McpEngineState.Idle : McpEngineState.Running;
        }

        private static IEngineWorkCompletionState getWorkCompletionState()
        {
            // Prefers a service registered as IEngineWorkCompletionState and falls back to the
            // monitor that BeginWaitingForWorkCompleted may add; returns null when neither exists.
            return ServiceLocator.TryGet<IEngineWorkCompletionState>() ?? ServiceLocator.TryGet<EngineWorkCompletionMonitor>();
        }
    }
}
