/*
 * Kills every running local test execution task on request and shows a progress task until each
 * one reports back. The constructor subscribes to the router. A terminate-all request sends one
 * kill event per task and records its ID. Completed or aborted events remove IDs and advance
 * progress. The pass ends when no IDs remain or the system is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.Client.UI
{
    public class ExecutingTestTerminator
    {
        /// <summary>
        /// IDs of tasks sent a kill request that have not yet reported completion or abortion.
        /// </summary>
        private readonly HashSet<Guid> _taskIdsBeingTerminated = new HashSet<Guid>();
        private ProgressTask _terminationTask;

        public ExecutingTestTerminator()
        {
            // Completed and aborted executions are both treated as a finished kill.
            EventRouter.SubscribeTo<TerminateAllTestTasksRequestedEvent>(terminateAllTestTasks);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(e => testTaskCompleted(e.TaskId));
            EventRouter.SubscribeTo<TestExecutionAbortedEvent>(e => testTaskCompleted(e.TaskId));
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => killTasksCompleted());
        }

        private void killTasksCompleted()
        {
            // Completion events also arrive for ordinary runs. With no termination pass active,
            // there is nothing to track.
            if (_terminationTask == null)
                return;

            _taskIdsBeingTerminated.Clear();
            _terminationTask.Complete();
            _terminationTask.ProgressReporter.Complete();
            _terminationTask = null;
        }

        private void terminateAllTestTasks(TerminateAllTestTasksRequestedEvent e)
        {
            // Only LocalTestExecutionTask entries are killed; other kinds of in-progress tasks
            // keep running. The loop variable is a task, not an ID.
            foreach (var taskId in ServiceLocator.Get<IProcessingQueue>().GetTasksInProgress().OfType<LocalTestExecutionTask>())
            {
                _taskIdsBeingTerminated.Add(taskId.TaskId);
                EventRouter.Publish(new KillTaskRequestedEvent(taskId.TaskId));
            }

            // When nothing was running, no progress task is shown.
            if (_taskIdsBeingTerminated.Count == 0)
                return;

            var progressReporter = new ProgressReporter(ProgressActivityType.Critical, Guid.NewGuid(), "Clearing pipeline", 200);
            _terminationTask = progressReporter.BeginTask("Killing executing tasks", ProgressTaskReportingStyle.Fraction);
            _terminationTask.SetAllProgress(0, _taskIdsBeingTerminated.Count);
        }

        private void testTaskCompleted(Guid taskId)
        {
            if (_terminationTask == null)
                return;

            _taskIdsBeingTerminated.Remove(taskId);
            // Progress counts finished kills. Example: with 3 tasks, once one reports, 2 remain
            // and progress becomes 3 - 2 = 1. An ID not in the set leaves the count unchanged.
            _terminationTask.SetCurrentProgress(_terminationTask.MaxProgress - _taskIdsBeingTerminated.Count);

            if (_taskIdsBeingTerminated.Count == 0)
                killTasksCompleted();
        }
    }
}
