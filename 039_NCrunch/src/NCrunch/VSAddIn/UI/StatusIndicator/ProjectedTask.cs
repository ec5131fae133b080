/*
 * Wraps a local processing task in a projection used to simulate its progress. Construction
 * captures the target component and grid node, and starts a remaining-time counter at the task's
 * expected execution time. SimulateExecution lowers that counter without changing the task. Other
 * members read the live task's type, state, importance, dependencies and resources, so their
 * answers follow the task as it changes.
 */
#region

using System;
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;

#endregion

namespace nCrunch.VSAddIn.UI.StatusIndicator
{
	public class ProjectedTask
	{
		private readonly LocalProcessingTask processingTask;
		private SnapshotComponent targetComponent;
		private TimeSpan remainingExecutionTime;
		private bool isInFrame;
		private GridNodeId gridNode;

		public ProjectedTask(LocalProcessingTask task)
		{
			processingTask = task;
			// The counter starts at the full expected time; later changes to the task's
			// expectation do not reset it.
			SetRemainingExecutionTime(ExecutionTime);
			SetGridNode(processingTask.GridNodeToExecuteOn);
			SetTargetComponent(task.TargetComponent);
		}

        public LocalProcessingTask Task
		{
			get
			{
				return processingTask;
			}
		}

		public SnapshotComponent TargetComponent
		{
			get
			{
				return targetComponent;
			}
		}

		private void SetTargetComponent(SnapshotComponent component)
		{
			targetComponent = component;
		}

		public TimeSpan ExecutionTime
		{
			get
			{
				return processingTask.ExpectedExecutionTime;
			}
		}

		public TimeSpan RemainingExecutionTime
		{
			get
			{
				return remainingExecutionTime;
			}
		}

		private void SetRemainingExecutionTime(TimeSpan time)
		{
			remainingExecutionTime = time;
		}

		public bool IsInFrame
		{
			get
			{
				return isInFrame;
			}
			set
			{
				isInFrame = value;
			}
		}

		public bool IsBuildTask
		{
			get
			{
				return processingTask is LocalBuildTask;
			}
		}

		public bool IsAnalysisTask
		{
			get
			{
				return processingTask is LocalAnalysisTask;
			}
		}

		public GridNodeId GridNode
		{
			get
			{
				return gridNode;
			}
		}

		private void SetGridNode(GridNodeId nodeToExecuteOn)
		{
			gridNode = nodeToExecuteOn;
		}

		public void SimulateExecution(TimeSpan timeToExecute)
		{
			// Nothing clamps the result: simulating 8s against 5s remaining leaves -3s.
			SetRemainingExecutionTime(RemainingExecutionTime - timeToExecute);
		}

		public bool IsBuildOrAnalysisTask
		{
			get
			{
				if (processingTask is LocalBuildTask || processingTask is LocalAnalysisTask)
				{
					return true;
				}
				return false;
			}
		}

		public bool HasFailed
		{
			get
			{
				return processingTask.State == TaskState.Failed;
			}
		}

		public bool IsProcessed
		{
			get
			{
				// Failed tasks count as processed alongside completed ones, so a failure never
				// leaves a task pending.
				if (processingTask.State == TaskState.Failed || processingTask.State == TaskState.Completed)
				{
					return true;
				}
				return false;
			}
		}

		public int MaxWeightableImportance
		{
			get
			{
				return processingTask.MaxWeightableImportance;
			}
		}

		public int WeightableImportance
		{
			get
			{
				return processingTask.WeightableImportance;
			}
		}

		public bool TaskHasRemainingDependencies(LocalProcessingTask[] remainingTasks)
		{
			// Only dependencies also present in remainingTasks are considered. Each is wrapped in
			// a temporary projection just to reuse IsProcessed, so failed dependencies do not
			// block.
			return processingTask.GetDependencies().Intersect(remainingTasks).Any(d => !new ProjectedTask(d).IsProcessed);
		}

		public bool CanRunConcurrentlyWithTask(ProjectedTask task)
		{
			return !processingTask.ResourcesUsed.IsInConflictWith(task.processingTask.ResourcesUsed);
		}
	}
}
