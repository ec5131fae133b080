/*
 * Keeps a stop button state in step with the processing queue for a single task type. Every queue
 * or task-state event triggers a check of the queue's unprocessed tasks and tasks in progress. An
 * update request is published only when the derived state differs from the last one published.
 */
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using System;
using System.Linq;

namespace nCrunch.Client.UI.StopButton
{
	public class StopButtonSynchroniser
	{
		private readonly Type _taskTypeToWatch;
	    private StopButtonState _currentState;

	    public StopButtonSynchroniser(Type taskTypeToWatch)
		{
            _taskTypeToWatch = taskTypeToWatch;

			// All three events go through the same check.
			EventRouter.SubscribeTo<TaskStateChangedEvent>(e => checkForEnabledStatus());
			EventRouter.SubscribeTo<TaskQueuedEvent>(e => checkForEnabledStatus());
			EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(e => checkForEnabledStatus());
		}

		private void checkForEnabledStatus()
		{
			var processingQueue = ServiceLocator.Get<IProcessingQueue>();
			// Exact type match, so subclasses of the watched type are not counted.
			bool hasUnProcessedTasks = processingQueue.Tasks.Any(t => t.GetType() == _taskTypeToWatch && t.State == TaskState.Unprocessed);
			bool hasProcessingTasks = processingQueue.GetTasksInProgress().Any(t => t.GetType() == _taskTypeToWatch);

		    StopButtonState newState;
		    // Waiting tasks take precedence: the button can kill only when nothing of this type is
		    // left to start and something is still running.
		    if (!hasUnProcessedTasks && hasProcessingTasks)
		        newState = StopButtonState.CanKill;
		    else if (hasUnProcessedTasks)
		        newState = StopButtonState.CanStop;
		    else
		        newState = StopButtonState.Disabled;

            // Repeated events that lead to the same state publish nothing.
            if (newState != _currentState)
            {
                EventRouter.Publish(new StopButtonStateUpdateRequestedEvent(newState));
                _currentState = newState;
            }
		}
	}
}
