/*
 * Runs initialisation tasks on worker threads, capped by the processing-thread setting, and tracks
 * when the whole batch is done. AddTask groups each task with earlier queued tasks of the same
 * type, then tries to start one; each finished task tries to start another, and the last one
 * clears the list, completes the reporter and signals the clear event that WaitUntilQueueIsClear
 * blocks on. Access to the task list happens under a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Threading;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Initialisation
{
	public class InitialisationQueue : IInitialisationQueue
	{
		private List<InitQueueTask> _tasks = new List<InitQueueTask>();
		private ProgressReporter _reporter;
		/// <summary>
		/// Starts signalled so waiting on an empty queue returns at once; reset by each AddTask and
		/// set again when the last task finishes.
		/// </summary>
		private ManualResetEvent _queueIsClearEvent = new ManualResetEvent(true);
		private bool _bufferProgressEvents;
		private DateTime _initialisationStartTime;
		private bool _initialisationStarted;
		private volatile bool _startupCompleted;

		public InitialisationQueue(bool bufferProgressEvents = true)
		{
			// A disable drops the reporter and start flags, so the next task begins a fresh
			// reporter, start time and status events.
			EventRouter.SubscribeTo<SystemDisabledEvent>(e =>
			{
				_reporter = null;
				_initialisationStarted = false;
				_startupCompleted = false;
			});
			_bufferProgressEvents = bufferProgressEvents;
		}

		public void AddTask(InitQueueTask task)
		{
			// The first task after an idle or disabled queue creates the reporter; only the first
			// after a disable marks when initialisation began, so later batches of the same load
			// (such as referenced projects) do not move the start.
			lock (_tasks)
			{
				if (_reporter == null)
				{
					Guid activityId = Guid.NewGuid();
					_reporter = new ProgressReporter(ProgressActivityType.Critical, activityId, "Engine is initialising", _bufferProgressEvents ? 200 : 0);
				}

				if (!_initialisationStarted)
				{
					_initialisationStartTime = CurrentDate.UtcNow;
					_initialisationStarted = true;
				}

				// Tasks of the same concrete type share the first such task's group and only the
				// first creates one, e.g. all coverage-unpack sections report under one progress
				// task.
				var groupWithMatchingTaskType = _tasks.FirstOrDefault(t => t.GetType() == task.GetType());
				task.Group = groupWithMatchingTaskType == null ? task.CreateGroup(_reporter) : groupWithMatchingTaskType.Group;
				task.Group.AddTask(task);

				_tasks.Add(task);
				_queueIsClearEvent.Reset();
			}
			checkForTasksToRun();
		}

		private void checkForTasksToRun()
		{
			InitQueueTask taskToRun;

			lock (_tasks)
			{
				int maxConcurrentTasks = (int)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();
				if (maxConcurrentTasks < 1)
					maxConcurrentTasks = 1;

				var currentlyRunningTaskCount = _tasks.Count(t => t.State == InitQueueTaskState.Running);

				// Returns when running tasks equal the limit, e.g. limit 2 with 2 running;
				// otherwise one pending task is started per call.
				if (maxConcurrentTasks - currentlyRunningTaskCount == 0)
					return;

				taskToRun = _tasks.FirstOrDefault(t => t.State == InitQueueTaskState.Pending);

				if (taskToRun == null)
					return;

				taskToRun.Start();
				ServiceLocator.Get<IThreadFactory>().CreateThread(() => runTask(taskToRun), "InitialisationQueueTask");
			}
		}

		private void updateEngineStatus()
		{
			if (_startupCompleted)
				return;

			int currentlyRunningTaskCount;
			lock (_tasks)
			{
				currentlyRunningTaskCount = _tasks.Count(t => t.State == InitQueueTaskState.Running);
			}

			EventRouter.Publish(new InitialisationInProgressEvent(currentlyRunningTaskCount));
		}

		private void runTask(InitQueueTask task)
		{
			updateEngineStatus();

			// Errors from the task are handled here, so the task is still marked complete and the
			// queue keeps draining.
			ErrorHandler.DoWithErrorHandling(() => task.Run());

			completeTaskExecution(task);
			updateEngineStatus();
		}

		private void completeTaskExecution(InitQueueTask task)
		{
			lock (_tasks)
			{
				task.Complete();

				if (_tasks.Any(t => t.State != InitQueueTaskState.Complete))
				{
					checkForTasksToRun();
					return;
				}

				_tasks.Clear();

				_reporter.Complete();
				_reporter = null;
				_queueIsClearEvent.Set();
			}
		}

		public void WaitUntilQueueIsClear()
		{
			_queueIsClearEvent.WaitOne();
			_startupCompleted = true;
		}

		public void MarkInitialisationTime()
		{
			TotalInitialisationTime = DateTime.UtcNow - _initialisationStartTime;
		}

		public TimeSpan TotalInitialisationTime { get; private set; }
	}
}
