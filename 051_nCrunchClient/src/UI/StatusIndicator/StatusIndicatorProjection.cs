/*
 * Projects how the current processing queue will play out over time, for the status indicator. The
 * constructor takes one snapshot of the queue, keeps one build and one analysis task per
 * component, sorts the tasks and simulates execution. FillFrame loads ready tasks into a
 * concurrent frame; each finished task adds time, lowers remaining risk and appends a projection
 * point. Nothing is recomputed after construction.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Common;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Core;

namespace nCrunch.Client.UI.StatusIndicator
{
    public class StatusIndicatorProjection : IStatusIndicatorProjection
    {
        private ProjectionPointSequence _points;
        private ProjectedConcurrentExecutionFrame _frame;
        private IList<ProjectedTask> _remainingTasks;

        public StatusIndicatorProjection()
        {
            _frame = new ProjectedConcurrentExecutionFrame();
            createProjection();
        }

        private void createProjection()
        {
            var remainingTasks = stripOutDuplicateBuildAndAnalysisTasks(ServiceLocator.Get<IProcessingQueue>().Tasks);
            // Negating both keys sorts by State value descending, then by Priority descending.
            _remainingTasks = remainingTasks.OrderBy(t => (int)t.State*-1).ThenBy(t=>t.Priority*-1).Select(t => new ProjectedTask(t)).ToList();

            _points = new ProjectionPointSequence();
            TotalExecutionTime = TimeSpan.Zero;

            // An empty queue ends here with no points and zero total time.
            if (!_remainingTasks.Any())
                return;

            // Any failed build or analysis task stops the projection with BuildFailure set and no
            // points added.
            if (_remainingTasks.Any(t=>t.IsBuildOrAnalysisTask && t.HasFailed))
            {
                BuildFailure = true;
                return;
            }

            // If only build or analysis tasks remain, a single no-data point is added.
            if (!_remainingTasks.Any(t=>!t.IsBuildOrAnalysisTask))
            {
                _points.AppendPoint(ProjectionPoint.CreateNoDataPoint());
                return;
            }

            var elapsedTime = TimeSpan.Zero;

            var clientModel = ServiceLocator.Get<IModelDataStore>();

            // Open risk is the count of tests with IsImpactedByActual set plus the contributions
            // of tasks already processed.
            var remainingRisk = (decimal)(clientModel.AllTests.Count(t => t.IsImpactedByActual) + _remainingTasks.Where(t => t.IsProcessed).Sum(t => t.RiskContribution));
            // Total risk is the count of non-fixture, non-ignored tests plus all components.
            var initialRisk = (decimal)(clientModel.AllTests.Count(t => !t.TestName.IsFixtureTest && !t.IsIgnored) + clientModel.GetAllComponents().Count);

            _points.AppendPoint(ProjectionPoint.CreateInitialPoint(initialRisk, remainingRisk));

            FillFrame();

            while (_frame.HasData)
            {
                var removedTask = _frame.RemoveNextCompletedTaskFromFrame();
                var removedProjectedTask = removedTask.Task;

                elapsedTime += removedTask.RunningTime;
                remainingRisk -= removedProjectedTask.RiskContribution;

                // The chance of green is 1 minus remaining over initial risk, with remaining
                // capped at initial; for example, initial 10 and remaining 4 give 0.6. Zero
                // initial risk gives 0.
                _points.AppendPoint(ProjectionPoint.CreateTaskRelatedPoint(removedProjectedTask, elapsedTime, initialRisk == decimal.Zero ? decimal.Zero  : (decimal.One - (Math.Min(remainingRisk, initialRisk)/initialRisk))));
                // Dropping the task from the list also drops it from the set that FillFrame passes
                // to the dependency check.
                _remainingTasks.Remove(removedProjectedTask);

                FillFrame();
            }

            TotalExecutionTime = elapsedTime;

            // Progress percentages can be derived from elapsed time only once the total is known.
            _points.CalculateProgressPercentageFromTimeElapsed(TotalExecutionTime);
            _points.CombineStackedPoints();

            var point = _points.GetProgressPoint();

            if (point < 0)
                return;

            var progressPoint = _points.Points[point];

            // Remaining time is the unfinished share of the total; for example, 100 s at progress
            // 0.25 leaves 75 s.
            TimeRemaining = new TimeSpan((long)(TotalExecutionTime.Ticks * (decimal.One - progressPoint.ProgressPercentage)));
        }

        /// <summary>
        /// Per component, keeps the last processed build or analysis task seen, or else the first
        /// unprocessed one; other tasks pass through. The output lists other tasks first, then
        /// builds, then analyses.
        /// </summary>
        private IList<LocalProcessingTask> stripOutDuplicateBuildAndAnalysisTasks(IList<LocalProcessingTask> remainingTasks)
        {
            var buildTaskMap = new Dictionary<SnapshotComponent, LocalProcessingTask>();
            var analysisTaskMap = new Dictionary<SnapshotComponent, LocalProcessingTask>();

            var leftOverTasks = remainingTasks.ToHashSet();

            foreach (var task in remainingTasks.ToArray())
            {
                if (task is LocalBuildTask)
                {
                    if (task.IsProcessed)
                        buildTaskMap[task.TargetComponent] = task;
                    else if(!buildTaskMap.ContainsKey(task.TargetComponent))
                        buildTaskMap[task.TargetComponent] = task;

                    leftOverTasks.Remove(task);
                    continue;
                }

                if (task is LocalAnalysisTask)
                {
                    if (task.IsProcessed)
                        analysisTaskMap[task.TargetComponent] = task;
                    else if (!analysisTaskMap.ContainsKey(task.TargetComponent))
                        analysisTaskMap[task.TargetComponent] = task;

                    leftOverTasks.Remove(task);
                }
            }

            return leftOverTasks.Concat(buildTaskMap.Values).Concat(analysisTaskMap.Values).ToList();
        }

        /// <summary>
        /// Adds the first remaining task in sorted order that has no unprocessed dependency among
        /// the remaining tasks and that the frame accepts. It repeats until the frame is full or no
        /// task qualifies. The remaining set is captured once per call.
        /// </summary>
        public void FillFrame()
        {
            var physicalRemainingTasks = _remainingTasks.Select(t => t.Task).ToHashSet();

            while (!_frame.IsFull)
            {
                var candidateTask = _remainingTasks
                    .FirstOrDefault(t => !t.TaskHasRemainingUnprocessedDependencies(physicalRemainingTasks) && _frame.CanAcceptTask(t));

                if (candidateTask == null)
                    break;

                _frame.AddTaskToFrame(candidateTask);
            }
        }


        /// <summary>
        /// Both setters discard their value; the getters always read from the point sequence.
        /// </summary>
        public int ProgressPoint { get { return _points.GetProgressPoint(); } set { /* IGNORE*/ } }
        public TimeSpan TotalExecutionTime { get; set; }
        public TimeSpan TimeRemaining { get; set; }
        public IList<ProjectionPoint> ProjectionPoints { get { return _points.Points; } set { /* IGNORE*/ } }
        public bool BuildFailure { get; set; }
    }
}
