/*
 * Simulates concurrent task execution in order to project how a queue will play out over time.
 * ProjectedConcurrentExecutionFrame holds the tasks that would run at the same moment. It caps
 * them by local processing threads plus grid capacity, and caps slow tasks separately so that
 * fast-lane threads stay free. Each ProjectedTask wraps a LocalProcessingTask and tracks the
 * remaining simulated time. A caller checks CanAcceptTask before AddTaskToFrame, then repeatedly
 * calls RemoveNextCompletedTaskFromFrame, which advances every framed task by the shortest
 * remaining time.
 */
using nCrunch.Client.Grid;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.UI.StatusIndicator
{
    public class ProjectedConcurrentExecutionFrame
    {
	    public class UnframedTask
	    {
		    public ProjectedTask Task;
		    public TimeSpan RunningTime;
	    }

        /// <summary>
        /// Tasks currently in the frame; each one has IsInFrame set to true while it is here.
        /// </summary>
        private readonly IList<ProjectedTask> _framedTasks;
        /// <summary>
        /// Example: 4 processing threads plus grid capacity 2 gives 6 concurrent tasks.
        /// </summary>
        private readonly int _maxTasks;
        /// <summary>
        /// Number of framed tasks whose expected time reaches the fast-lane threshold.
        /// </summary>
        private int _slowTasks;
        /// <summary>
        /// With 6 total and 1 fast-lane thread, at most 5 slow tasks can run at once, so one slot
        /// is left for fast tasks.
        /// </summary>
        private readonly int _maxSlowTasks;
        /// <summary>
        /// Tasks expected to take at least this many milliseconds count as slow.
        /// </summary>
        private readonly int _fastLaneThreshold;

        public ProjectedConcurrentExecutionFrame()
        {
	        _maxTasks = (int)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get() + ServiceLocator.Get<IGridClient>().GetTotalGridCapacity();

	        var fastLaneReservedThreadCount = (int)ServiceLocator.Get<ClientSettings>().FastLaneThreads.Get();
	        _maxSlowTasks = _maxTasks - fastLaneReservedThreadCount;
	        _fastLaneThreshold = (int)ServiceLocator.Get<ClientSettings>().FastLaneThresholdInMilliseconds.Get();

			_framedTasks = new List<ProjectedTask>();
        }

        public bool IsFull => _framedTasks.Count >= _maxTasks;

        public bool HasData => _framedTasks.Count > 0;

        public bool CanAcceptTask(ProjectedTask task)
        {
            // A task already placed in some frame cannot be placed again.
            if (task.IsInFrame)
                return false;

            // Rejected if its resources conflict with any task already framed.
            if (_framedTasks.Any(t => !t.CanRunConcurrentlyWithTask(task)))
                return false;

            // Slow tasks are counted here, at acceptance, not in AddTaskToFrame; the count drops
            // again when the task is removed.
            if (task.ExecutionTime.TotalMilliseconds >= _fastLaneThreshold)
            {
                if (_slowTasks >= _maxSlowTasks)
                    return false;
                _slowTasks++;
            }

            return true;
        }

        public void AddTaskToFrame(ProjectedTask task)
        {
            _framedTasks.Add(task);
            task.IsInFrame = true;
        }

        public UnframedTask RemoveNextCompletedTaskFromFrame()
        {
            // Picks the task that will finish first; an empty frame makes First throw.
            var task = _framedTasks.OrderBy(t => t.RemainingExecutionTime).First();

            var runningTime = task.RemainingExecutionTime;
			// Advances every framed task, including the chosen one, by that time. Example:
			// remaining times of 3s and 5s leave 0s and 2s, and the chosen task reports a 3s
			// running time.
			_framedTasks.Do(t => t.SimulateExecution(runningTime));

            _framedTasks.Remove(task);

            // Same threshold test as on acceptance, so the slow-task count stays balanced.
            if (task.ExecutionTime.TotalMilliseconds >= _fastLaneThreshold)
                _slowTasks--;

            task.IsInFrame = false;

	        return new UnframedTask { Task = task,  RunningTime = runningTime };
        }
    }

	public class ProjectedTask
	{
		private readonly LocalProcessingTask _task;

		public ProjectedTask(LocalProcessingTask task)
		{
			_task = task;
			// Simulation starts from the full expected execution time.
			RemainingExecutionTime = ExecutionTime;
	        GridNode = _task.GridNodeToExecuteOn;
            TargetComponent = task.TargetComponent;
        }

		public LocalProcessingTask Task => _task;

	    public SnapshotComponent TargetComponent { get; private set; }

	    public TimeSpan ExecutionTime => _task.ExpectedExecutionTime;

	    public TimeSpan RemainingExecutionTime { get; private set; }

		public bool IsInFrame { get; set; }

	    public GridNodeId GridNode { get; private set; }

		public void SimulateExecution(TimeSpan timeToExecute)
		{
			// Called by the frame with the finishing task's remaining time, which brings that task
			// to zero.
			RemainingExecutionTime -= timeToExecute;
		}

		public bool IsBuildOrAnalysisTask => _task is LocalBuildTask || _task is LocalAnalysisTask;

	    public bool HasFailed => _task.State == TaskState.ProcessingFailed;

	    public bool IsProcessed => _task.IsProcessed;

	    public int RiskContribution => _task.RiskContribution;

	    public bool TaskHasRemainingUnprocessedDependencies(HashSet<LocalProcessingTask> remainingTasks)
	    {
	        var dependencies = _task.GetDependencies();
            // When the dependencies report that the task cannot be processed, this returns false
            // even if unprocessed dependencies remain.
            if (!dependencies.CanProcessTask)
		        return false;

		    // Only dependencies still pending in the given set count; processed ones or ones
		    // outside the set are ignored.
		    return dependencies.TaskDependencies.Any(t => !t.IsProcessed && remainingTasks.Contains(t));
        }

		/// <summary>
		/// Compares the resources used by the two wrapped tasks.
		/// </summary>
		public bool CanRunConcurrentlyWithTask(ProjectedTask task) => !_task.ResourcesUsed.IsInConflictWith(task._task.ResourcesUsed);
	}
}
