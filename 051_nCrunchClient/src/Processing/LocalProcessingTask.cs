namespace nCrunch.Client.Processing
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using Common;
	using Common.EventPiping;
	using Common.PerformanceTracking;
	using Core;
	using Core.Events;
	using Core.Grid;
	using Core.Processing;
	using Model.TestSelectorExpressions;
	using TestExecution;

	/// <summary>
	/// A unit of work in the processing queue (a build, an analysis or a test run of one component).
	/// The queue calls PrepareForProcessing, ProcessTaskAndReturnSuccessFlag, CompleteProcessing and
	/// then AfterProcessingCompletedSuccessfully or AfterProcessingFailed; the work itself is done by
	/// the task's logic. A task sent to a grid node is never prepared locally.
	/// </summary>
	public abstract class LocalProcessingTask
	{
		protected Guid _taskId;
		private TaskDependencyState _cachedDependencies;

		protected LocalProcessingTask( SnapshotComponent targetComponent )
		{
			_taskId = Guid.NewGuid();
			TargetComponent = targetComponent;
			State = TaskState.Unprocessed;
			ThreadCount = 1;
			LaneId = -1;
			PerfTracker = new PerfTracker();
			LoggedText = new StringBuilder();
		}

		public Guid TaskId => _taskId;

		public SnapshotComponent TargetComponent { get; }

		private TaskState _state;

		/// <summary>
		/// A change is published (TaskStateChangedEvent), as the stop button, the processing queue window and the
		/// engine's state notifier follow it.
		/// </summary>
		public TaskState State
		{
			get { return _state; }
			set
			{
				if ( _state == value )
				{
					return;
				}

				_state = value;
				EventRouter.Publish( new TaskStateChangedEvent( this ) );
			}
		}

		public Boolean IsProcessed => State == TaskState.ProcessingSucceeded || State == TaskState.ProcessingFailed;

		public Boolean IsBeingProcessed => State == TaskState.BeingProcessed || State == TaskState.BeingProcessedButOutOfDate;

		public abstract String Name { get; }

		public abstract ResourceUsageStamp ResourcesUsed { get; }

		protected abstract TaskLogic Logic { get; }

		public virtual IProcessingQueue Queue { get; set; }

		public virtual Int32 Priority { get; set; }

		public virtual Int32 RiskContribution { get; set; }

		public virtual TimeSpan ExpectedExecutionTime { get; set; }

		public virtual CapabilitySet RequiredCapabilities { get; set; } = new CapabilitySet();

		public virtual GridNodeId GridNodeToExecuteOn { get; set; }

		public virtual Boolean IsStretchTarget { get; set; }

		public virtual Boolean IsTimeCritical => false;

		public virtual Boolean IsPrimaryTask => false;

		public virtual Boolean IsTrackedForPerformance => false;

		public virtual Boolean UsesDebugger => false;

		/// <summary>
		/// Tasks with the same hash are one piece of work (same kind, component and node): queuing a
		/// second one updates the first. Null means the task is never merged.
		/// </summary>
		public virtual UInt64? ComparisonHash => ( GetType().FullName + ":" + TargetComponent.UniqueName + ":" + GridNodeToExecuteOn ).ComputeFNV64Hash();

		public UInt32 ThreadCount { get; set; }

		/// <summary>
		/// -1 when the task is not bound to a CPU core lane.
		/// </summary>
		public Int32 LaneId { get; set; }

		public Int32[] AssignedCores { get; set; }

		public GridNodeLane PlannedProcessingLane { get; set; }

		public Int32? ProcessId { get; set; }

		/// <summary>
		/// Set while a dependency is known to be stale, so tasks depending on it wait even though it
		/// succeeded.
		/// </summary>
		public Boolean BlockDependentTasksFromProcessing { get; set; }

		public PerfTracker PerfTracker { get; set; }

		public StringBuilder LoggedText { get; set; }

		/// <summary>
		/// Taken from the logic when the task completes locally, or from the node that processed it.
		/// </summary>
		public TimeSpan ProcessingTime { get; set; }

		public abstract TaskDependencyState DoGetDependencies();

		public abstract FlattenedComponentDependencies GetComponentsInTaskEnvironment();

		public TaskDependencyState GetDependencies()
		{
			return _cachedDependencies ?? ( _cachedDependencies = Queue.GetDependenciesForTask( this ) );
		}

		public void ClearCachedDependencies()
		{
			_cachedDependencies = null;
		}

		/// <summary>
		/// The dependencies of this task and of its dependencies, each once.
		/// </summary>
		public IEnumerable<LocalProcessingTask> GetAllDependencies()
		{
			var found = new HashSet<LocalProcessingTask>();
			var toVisit = new Stack<LocalProcessingTask>( GetDependencies().TaskDependencies );

			while ( toVisit.Count > 0 )
			{
				var task = toVisit.Pop();
				if ( task == this || !found.Add( task ) )
				{
					continue;
				}

				foreach ( var dependency in task.GetDependencies().TaskDependencies )
				{
					toVisit.Push( dependency );
				}
			}

			return found;
		}

		public virtual Boolean MatchesFilter( SelectorNode filter )
		{
			return true;
		}

		/// <summary>
		/// Returns a new task holding the part of this one that does not match the filter, or null
		/// when there is nothing to split out.
		/// </summary>
		public virtual LocalProcessingTask SplitUsingFilter( SelectorNode filter )
		{
			return null;
		}

		/// <summary>
		/// Called when an equal task is queued again, to take over what differs.
		/// </summary>
		public virtual void CopyProperties( LocalProcessingTask task )
		{
		}

		public virtual void PrepareForProcessing()
		{
			LoggedText = new StringBuilder();
			EventRouter.SubscribeTo<KillTaskRequestedEvent>( killTaskRequested, EventSubscriptionThread.Current, _taskId );
		}

		public Boolean ProcessTaskAndReturnSuccessFlag()
		{
			return Logic.ProcessTaskAndReturnSuccessFlag();
		}

		/// <summary>
		/// A task that went out of date while it was running goes back to unprocessed, so it runs
		/// again.
		/// </summary>
		public virtual void CompleteProcessing( Boolean processingSuccessful )
		{
			EventRouter.UnsubscribeFrom<KillTaskRequestedEvent>( killTaskRequested, _taskId );
			ProcessingTime = Logic.ProcessingTime;

			if ( State == TaskState.BeingProcessedButOutOfDate )
			{
				State = TaskState.Unprocessed;
			}
			else
			{
				State = processingSuccessful ? TaskState.ProcessingSucceeded : TaskState.ProcessingFailed;
			}
		}

		public virtual void AfterProcessingCompletedSuccessfully()
		{
		}

		public virtual void AfterProcessingFailed()
		{
		}

		private void killTaskRequested( KillTaskRequestedEvent e )
		{
			if ( IsBeingProcessed )
			{
				KillTask();
			}
		}

		protected virtual void KillTask()
		{
			Logic?.Kill();
		}

		public override String ToString()
		{
			return "[" + GetType().Name + ": " + TargetComponent + ", " + State + ", " + GridNodeToExecuteOn + ", " + _taskId + "]";
		}
	}
}
