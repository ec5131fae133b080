/*
 * Defines the routed events raised for local processing tasks: queued, requeued, aborted,
 * processed, removed from the queue, state changed and plan reassigned. TaskEvent holds the task
 * and summarises it as the task's runtime type name and the DteName of its target component.
 * TaskProcessedEvent inherits from TaskEvent but returns no summary. The events that derive
 * directly from RoutedEvent also return none.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Grid;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Processing
{
	public abstract class TaskEvent : RoutedEvent
	{
		private readonly LocalProcessingTask _task;

		public TaskEvent( LocalProcessingTask task )
		{
			_task = task;
		}

		public LocalProcessingTask Task
		{
			get { return _task; }
		}

		protected override string GetEventSummary()
		{
			// Both the task and its TargetComponent are dereferenced, so both must be set whenever
			// a summary is requested.
			return _task.GetType().FullName + ":" + _task.TargetComponent.DteName;
		}
	}

	public class TaskQueuedEvent : TaskEvent
	{
		public TaskQueuedEvent( LocalProcessingTask task )
			: base( task )
		{
		}
	}

	public class TaskRequeuedEvent : TaskEvent
	{
		public TaskRequeuedEvent( LocalProcessingTask task )
			: base( task )
		{
		}
	}

	public class TaskAbortedEvent : TaskEvent
	{
		public TaskAbortedEvent( LocalProcessingTask task )
			: base( task )
		{
		}
	}

	public class TaskProcessedEvent : TaskEvent
	{
		private readonly bool _processingSuccessful;

		public TaskProcessedEvent( LocalProcessingTask task, bool processingSuccessful )
			: base( task )
		{
			_processingSuccessful = processingSuccessful;
		}

		/// <summary>
		/// Overrides the inherited summary with null, so this event reports neither the task type
		/// nor the component.
		/// </summary>
		protected override string GetEventSummary()
		{
			return null;
		}

		public bool ProcessingSuccessful
		{
			get { return _processingSuccessful; }
		}
	}

	public class TasksRemovedFromQueueEvent : RoutedEvent
	{
		public TasksRemovedFromQueueEvent( IEnumerable<LocalProcessingTask> tasksUnqueued )
		{
			// The sequence is copied into an array here, so a lazy source is enumerated once and
			// later changes to it do not reach the event.
			TasksUnqueued = tasksUnqueued.ToArray();
		}

		public LocalProcessingTask[] TasksUnqueued { get; private set; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}

	public class TaskStateChangedEvent : RoutedEvent
	{
		public TaskStateChangedEvent( LocalProcessingTask task )
		{
			Task = task;
		}

		public LocalProcessingTask Task { get; private set; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}

	public class TaskPlanReassignedEvent : RoutedEvent
	{
		/// <summary>
		/// Only the lane the task was planned on before reassignment is carried; the new lane is
		/// not part of this event.
		/// </summary>
		public TaskPlanReassignedEvent( LocalProcessingTask task, GridNodeLane originallyPlannedProcessingLane )
		{
			Task = task;
			OriginallyPlannedProcessingLane = originallyPlannedProcessingLane;
		}
		
		public LocalProcessingTask Task { get; private set; }
		public GridNodeLane OriginallyPlannedProcessingLane { get; private set; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
