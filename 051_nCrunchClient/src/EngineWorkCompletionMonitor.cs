/*
 * Decides when the engine has run out of work and publishes EngineWorkCompletedEvent at that
 * point. Routed events drive it: queuing or requeuing a task clears the completed flag, and
 * project, task, queue and grid-node changes each run checkForAllWorkCompleted. That check rejects
 * completion on the first condition that still holds: local tasks in progress, work runnable on a
 * local lane or an active grid node lane, live tracked timers, grid connections still opening
 * while local processing is off, recently dropped nodes with unprocessed tasks, or other queued
 * core messages. Rejections that may clear over time schedule a private
 * EngineWorkCompletionCheckEvent, which reruns the same check later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Client.Grid;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Client
{
    public class EngineWorkCompletionMonitor : IEngineWorkCompletionState
    {
        /// <summary>
        /// Logged at Diagnostic level at the moment completion is reached, just before the
        /// completion event is published.
        /// </summary>
        public const string CoreEngineWorkCompletedMessage = "CORE ENGINE WORK HAS BEEN COMPLETED"; 
        
        private ITimerFactory _timerFactory;
        /// <summary>
        /// Number of EngineWorkCompletionCheckEvent instances published but not yet handled. It
        /// rises when a recheck is queued or a timer fires, and falls in
        /// recheckForAllWorkCompleted.
        /// </summary>
        private int _coreMessageChecksInQueue;
        /// <summary>
        /// Latch: once true, every check returns at once. It is cleared only by a task being queued
        /// or requeued, by a wait request that does not accept the idle state, or by the public
        /// setter.
        /// </summary>
        private bool _workIsCompleted;

        public EngineWorkCompletionMonitor()
        {
            // The wait request either reuses the current completed state or forces a fresh full
            // check (see startWaitingForWorkCompleted).
            EventRouter.SubscribeTo<SystemIsWaitingForEngineWorkCompletedEvent>(e => startWaitingForWorkCompleted(e.ReturnImmediatelyIfAlreadyIdle));
            // New or requeued work invalidates completion, so the next check evaluates every
            // condition again.
            EventRouter.SubscribeTo<TaskQueuedEvent>(e => _workIsCompleted = false);
            EventRouter.SubscribeTo<TaskRequeuedEvent>(e => _workIsCompleted = false);
            EventRouter.SubscribeTo<AllProjectsAddedEvent>(e => checkForAllWorkCompleted());
            EventRouter.SubscribeTo<TaskProcessedEvent>(e => checkForAllWorkCompleted());
            EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(e => checkForAllWorkCompleted());
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(e => checkForAllWorkCompleted());
            EventRouter.SubscribeTo<EngineWorkCompletionCheckEvent>(e => recheckForAllWorkCompleted());

            _timerFactory = ServiceLocator.Get<ITimerFactory>();
        }

        /// <summary>
        /// Setting this to true from outside suppresses all further checks until queued work clears
        /// it.
        /// </summary>
        public bool WorkIsCompleted
        {
            get { return _workIsCompleted; }
            set { _workIsCompleted = value; }
        }

        /// <summary>
        /// Returns early only when the caller accepts the idle state and the latch is already set;
        /// the completion event is then republished without any check. With the flag false, the
        /// latch is cleared first, so the check below must pass every condition again before it
        /// publishes.
        /// </summary>
        private void startWaitingForWorkCompleted(bool returnImmediatelyIfAlreadyIdle)
        {
            if (returnImmediatelyIfAlreadyIdle)
            {
                if (_workIsCompleted)
                {
                    EventRouter.Publish(new EngineWorkCompletedEvent());
                    return;                    
                }                
            }
            else
            {
                _workIsCompleted = false;
            }

            checkForAllWorkCompleted();
        }

        private void recheckForAllWorkCompleted()
        {
            // Decremented before checking so this pending event does not block its own check at
            // the `_coreMessageChecksInQueue > 0` test. For example, a timer fires and the count
            // goes from 0 to 1; this handler drops it back to 0, so the check can reach the
            // message-queue test.
            _coreMessageChecksInQueue--;
            checkForAllWorkCompleted();
        }

        private IEnumerable<GridNodeLane> getLocalLanes()
        {
            CpuCoreAllocator allocator = ServiceLocator.Get<CpuCoreAllocator>();

            // With no allocator lanes, a single local lane with id -1 is used, so the local queue
            // is still examined.
            if (allocator.Lanes == null)
                return new[] { new GridNodeLane(GridNodeId.Local, -1) };

            return allocator.Lanes.Select(l => new GridNodeLane(GridNodeId.Local, l.Id));
        }

        private void checkForAllWorkCompleted()
        {
            if (_workIsCompleted)
                return;

            IProcessingQueue processingQueue = ServiceLocator.Get<IProcessingQueue>();

            if (processingQueue.GetTasksInProgress().Count > 0)
            {
                Logger.LogLine(LogVerbosity.Trace, "EngineWorkCompletionMonitor: Rejecting work complete state because local tasks are still in progress");
                return;
            }

            // Read once and applied as the thread limit for every local lane.
            int maxThreads = (int)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();

            foreach (GridNodeLane lane in getLocalLanes())
            {
                // Local search uses no extra task predicate (null). Grid lanes below add the
                // work-completion filter instead.
                if (processingQueue.UnprocessedWorkExists(new QueueTaskSearchConditions(lane, ServiceLocator.Get<CoreSettings>().Capabilities.Get(), ServiceLocator.Get<ClientSettings>().TestFilter.Get(), null, maxThreads)))
                {
                    Logger.LogLine(LogVerbosity.Trace, "EngineWorkCompletionMonitor: Rejecting work complete state because tasks exist that can be processed locally");
                    return;
                }
            }

            IGridClient client = ServiceLocator.Get<IGridClient>();

            if (client.GetActiveNodes().Count > 0)
            {
                // Only tasks that this filter, built over the current queue, accepts as necessary
                // for completion count against grid lanes.
                WorkCompletionTaskFilter workCompletionTaskFilter = new WorkCompletionTaskFilter(ServiceLocator.Get<IProcessingQueue>().Tasks);

                foreach (ClientNode node in client.GetActiveNodes())
                {
                    // One lane per MaxThreadsPerLane entry, and the index also picks that lane's
                    // thread limit. For example, [2, 4] gives lane 0 with limit 2 and lane 1 with
                    // limit 4.
                    for (int lane = 0; lane < node.Description.MaxThreadsPerLane.Length; lane++ )
                    {
                        if (processingQueue.UnprocessedWorkExists(new QueueTaskSearchConditions(new GridNodeLane(node.Description.Id, lane), node.Description.Capabilities, node.TestFilter, workCompletionTaskFilter.CheckTaskIsNecessaryForWorkCompletion, node.Description.MaxThreadsPerLane[lane])))
                        {
                            Logger.LogLine(LogVerbosity.Trace, "EngineWorkCompletionMonitor: Rejecting work complete state because tasks exist that can be processed on grid");
                            return;
                        }
                    }
                }
            }

            ITimerFactory timerFactory = ServiceLocator.Get<ITimerFactory>();

            // Running timers may still produce work. They are dumped to the log and the check is
            // retried after 200 ms.
            if (timerFactory.ActiveTrackedTimers > 0)
            {
                Logger.LogLine(LogVerbosity.Trace, "EngineWorkCompletionMonitor: Rejecting work complete state because timers are still active: ");
                timerFactory.DumpTrackedTimers();
                scheduleWorkCompletionCheck(200);
                return;
            }

            IGridClient gridClient = ServiceLocator.Get<IGridClient>();

            // Local processing counts as disabled when the grid client forbids it or the thread
            // setting is 0.
            bool localProcessingIsDisabled = !gridClient.IsLocalProcessingAllowed() || ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get() == 0;


            if (localProcessingIsDisabled)
            {
                // With no local processing, all work depends on grid nodes, so completion waits
                // until pending connections settle and retries every second.
                if (gridClient.ConnectionsAreInProgress())
                {
                    Logger.LogLine(LogVerbosity.Trace, "EngineWorkCompletionMonitor: Rejecting work complete state because local processing is disabled and connections are currently being established with configured grid nodes");
                    scheduleWorkCompletionCheck(1000);
                    return;
                }
            }
            
            bool anyUnprocessedTasks = processingQueue.Tasks.Any(t => t.State == TaskState.Unprocessed);

            // Both conditions must hold. Unprocessed tasks alone, or disconnections with nothing
            // left to run, do not block completion.
            if (anyUnprocessedTasks && gridClient.GetRecentlyDisconnectedNodes().Count > 0)
            {
                Logger.LogLine(LogVerbosity.Trace, "EngineWorkCompletionMonitor: Rejecting work complete state because grid nodes have been recently disconnected that may be able to pick up remaining work");
                scheduleWorkCompletionCheck(1000);
                return;
            }

            // A recheck event is already on its way and will repeat this test, so no second one is
            // queued here.
            if (_coreMessageChecksInQueue > 0)
                return;

            // The predicate ignores recheck events so that they are not counted as outstanding
            // work. The recheck is published from a thread-pool thread, and this handler returns
            // without waiting for it.
            if (ServiceLocator.Get<ICoreMessageDispatcher>().CheckMessagesExist(e => !(e is EngineWorkCompletionCheckEvent)))
            {
                // Counted before queuing, so a check running in between already sees a recheck as
                // pending.
                _coreMessageChecksInQueue++;
                ThreadPool.QueueUserWorkItem(x => EventRouter.Publish(new EngineWorkCompletionCheckEvent()));
                Logger.LogLine(LogVerbosity.Trace, "EngineWorkCompletionMonitor: Rejecting work complete state because messages are still in queue");
                return;
            }

            // Latched before publishing so further checks return immediately and no duplicate
            // completion event is raised.
            _workIsCompleted = true;

            Logger.LogLine(LogVerbosity.Diagnostic, CoreEngineWorkCompletedMessage);                 
            EventRouter.Publish(new EngineWorkCompletedEvent());
        }

        /// <summary>
        /// The counter is raised when the timer fires, not when it is scheduled. A delayed recheck
        /// therefore does not hold back the message-queue test while it waits.
        /// </summary>
        private void scheduleWorkCompletionCheck(int delayInMs)
        {
            _timerFactory.InvokeTimedAction(TimeSpan.FromMilliseconds(delayInMs), () =>
            {
                _coreMessageChecksInQueue++;
                EventRouter.Publish(new EngineWorkCompletionCheckEvent());
            }, false);
        }

        /// <summary>
        /// Private, so only this class raises it. A null summary and LogDispatchMessages returning
        /// false keep its frequent dispatches out of the logs.
        /// </summary>
        private class EngineWorkCompletionCheckEvent : RoutedEvent
        {
            protected override string GetEventSummary()
            {
                return null;
            }

            public override bool LogDispatchMessages
            {
                get { return false; }
            }
        }
    }
}
