/*
 * Tasks handed over by client connections are tracked in a shared list, and each one is run to
 * completion on its own background thread. The list holds each task's thread count, and together
 * with capacity reserved for compiler background work it decides how many threads are reported
 * free for the single lane 0. Completion is reported by publishing an event only after the task
 * has left the list. That way any listener that asks for free threads already sees the finished
 * task's threads as free again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.Processing;
using nCrunch.Core.Settings;

namespace nCrunch.GridNode
{
    /// <summary>
    /// Runs the tasks clients hand to this node, each on a thread of its own, within the node's
    /// processing threads. The node offers one lane holding all its threads; background work of
    /// the compiler may borrow threads that no task is using.
    /// </summary>
    public class NodeTaskProcessor : INodeTaskProcessor, IBackgroundTaskProcessor
    {
        /// <summary>
        /// Guards both the task list and the reserved count; every read or change of either happens
        /// under it.
        /// </summary>
        private readonly object _lockHandle = new object();
        private readonly List<TaskInProgress> _tasksInProgress = new List<TaskInProgress>();
        private readonly NodeTaskLogListener _logListener = new NodeTaskLogListener();
        /// <summary>
        /// Threads lent to compiler background work through TryReserveCapacity. They are subtracted
        /// from the free threads just as running tasks are.
        /// </summary>
        private int _reservedCapacity;

        public NodeTaskProcessor()
        {
            AvailableThreads = (int)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();
        }

        public int AvailableThreads { get; set; }

        public int TotalWorkers => AvailableThreads;

        public int ActiveLaneCount => 1;

        /// <summary>
        /// Free threads are the configured maximum less reserved capacity less the ThreadCount of
        /// every running task, clamped at zero. For example, 8 threads with 2 reserved and tasks
        /// using 3 and 1 gives 2. The laneId is not consulted.
        /// </summary>
        public int GetAvailableThreadsForLane(int laneId)
        {
            lock (_lockHandle)
                return Math.Max(0, AvailableThreads - _reservedCapacity - _tasksInProgress.Sum(t => (int)t.Task.ThreadCount));
        }

        public IEnumerable<int> GetLaneIdsInReverseCapacityOrder()
        {
            return new[] { 0 };
        }

        public ResourceUsageStamp GetResourcesInUse()
        {
            lock (_lockHandle)
                return _tasksInProgress.Aggregate(ResourceUsageStamp.Empty, (stamp, t) => t.Task.ResourceUsage == null ? stamp : t.Task.ResourceUsage.MergeWith(stamp));
        }

        /// <summary>
        /// Address equality decides exclusion, so a null client excludes no task that has a
        /// non-null address.
        /// </summary>
        public NodeTaskInProgress[] GetTasksInProgressExcludingClient(GridClientDescription clientToExclude)
        {
            lock (_lockHandle)
                return _tasksInProgress.Where(t => !Equals(t.Client.Address, clientToExclude?.Address)).Select(t => t.Description).ToArray();
        }

        /// <summary>
        /// The task is looked up under the lock but killed outside it, so the lock is not held
        /// while Kill runs. An unknown id does nothing.
        /// </summary>
        public void KillTask(Guid taskId)
        {
            TaskInProgress task;
            lock (_lockHandle)
                task = _tasksInProgress.FirstOrDefault(t => t.Task.TaskId == taskId);

            task?.Task.Kill();
        }

        /// <summary>
        /// The task joins the list before its thread starts, so its threads already count as busy
        /// for any request for capacity made meanwhile. The thread is a background thread and so
        /// does not keep the process alive.
        /// </summary>
        public void ProcessTask(TaskLogic task, int laneId, Guid taskId, GridClientDescription clientDescription, PerfTracker perfTracker, LogVerbosity clientLogVerbosity)
        {
            task.ClientDescription = clientDescription;
            var taskInProgress = new TaskInProgress(task, clientDescription, new NodeTaskInProgress(taskId, clientDescription, (int)task.ThreadCount));
            lock (_lockHandle)
                _tasksInProgress.Add(taskInProgress);

            EventRouter.Publish(new NodeTaskStartedEvent(taskInProgress.Description));
            new Thread(() => processTask(taskInProgress, perfTracker, clientLogVerbosity)) { IsBackground = true, Name = "Node task " + taskId }.Start();
        }

        private void processTask(TaskInProgress taskInProgress, PerfTracker perfTracker, LogVerbosity clientLogVerbosity)
        {
            var task = taskInProgress.Task;
            // Perf tracking and the log id are set on the task's own thread, so log messages
            // raised while it runs are attributed to this task.
            PerfTracker.Current = perfTracker;
            LoggingHelper.TaskLogId = new TaskLogId(task.TaskId);
            _logListener.RegisterTaskForLogMessages(task, clientLogVerbosity);

            var wasSuccessful = false;
            try
            {
                task.PrepareForProcessing();
                wasSuccessful = task.ProcessTaskAndReturnSuccessFlag();
            }
            catch (Exception e)
            {
                Logger.LogLine(LogVerbosity.Medium, "Task " + task + " failed on this node: " + e);
                task.LoggedText.AppendLine(e.ToString());
            }

            try
            {
                // CompleteProcessing runs even after a failure. If it throws, the task is reported
                // as unsuccessful.
                task.CompleteProcessing(wasSuccessful);
            }
            catch (Exception e)
            {
                task.LoggedText.AppendLine(e.ToString());
                wasSuccessful = false;
            }
            finally
            {
                _logListener.UnregisterTaskForLogMessages(task);
                LoggingHelper.TaskLogId = TaskLogId.Empty;
                PerfTracker.Current = null;
                // The task is removed before the completion event is published. Handlers then see
                // its threads as free.
                lock (_lockHandle)
                    _tasksInProgress.Remove(taskInProgress);
            }

            EventRouter.Publish(new NodeTaskCompletedEvent(task, wasSuccessful, taskInProgress.Client));
        }

        public IReservedCapacity TryReserveCapacity(int requestedCapacity)
        {
            lock (_lockHandle)
            {
                // Only as much as is free can be reserved. A request for 5 with 2 free reserves 2,
                // and that amount is what the returned object carries.
                var reserved = Math.Min(requestedCapacity, GetAvailableThreadsForLane(0));
                _reservedCapacity += reserved;
                return new ReservedQueueCapacity(reserved, this);
            }
        }

        public void ReleaseCapacity(int capacity)
        {
            lock (_lockHandle)
                _reservedCapacity = Math.Max(0, _reservedCapacity - capacity);
        }

        /// <summary>
        /// Pairs a running task with the client it came from and the description that is reported
        /// for it.
        /// </summary>
        private class TaskInProgress
        {
            public TaskInProgress(TaskLogic task, GridClientDescription client, NodeTaskInProgress description)
            {
                Task = task;
                Client = client;
                Description = description;
            }

            public TaskLogic Task { get; private set; }
            public GridClientDescription Client { get; private set; }
            public NodeTaskInProgress Description { get; private set; }
        }
    }
}
