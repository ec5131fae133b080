/*
 * Builds a one-shot projection of how the current processing queue will play out, for the status
 * indicator graph. The constructor reads the queue's tasks, orders them and prunes repeated build
 * and analysis tasks per component. Only when every build and analysis task has been processed
 * without failure and test tasks exist does it go further. It then simulates running the remaining
 * tasks through a concurrent execution frame, adding a projection point to the calculator at each
 * simulated completion. FillFrame and the simulation loop share m_projectedTasks and the frame,
 * and the loop consumes both as it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Client.Processing;
using nCrunch.Core;
using nCrunch.TestExecution;

namespace nCrunch.VSAddIn.UI.StatusIndicator
{
    public class StatusIndicatorProjection : IStatusIndicatorProjection
    {
        private ChanceOfGreenBuildPercentageOverProgressPointCalculator m_chancePercentageOverProgressPointCalculator;
        private ProjectedConcurrentExecutionFrame m_projectedConcurrentExecutionFrame;
        private IList<ProjectedTask> m_projectedTasks;
        private TimeSpan m_totalExecutionTime;
        private TimeSpan m_timeRemaining;
        private bool m_buildFailure;

        public StatusIndicatorProjection()
        {
            m_projectedConcurrentExecutionFrame = new ProjectedConcurrentExecutionFrame();

            Calculate();
        }

        private void Calculate()
        {
             var tasks = ServiceLocator.Get<IProcessingQueue>().Tasks;
             // Negating the enum values sorts both keys descending: a state with value 2 precedes
             // one with value 0, and within a state higher priority values come first.
             var sortedTasks = tasks.OrderBy(p => (int) p.State*-1).ThenBy(p => (int) p.Priority*-1);

             m_projectedTasks = sortedTasks.Select(
                p => new ProjectedTask(p)
             ).ToList();

            m_projectedTasks = PruneRepeatingTasks(m_projectedTasks);

            m_chancePercentageOverProgressPointCalculator = new ChanceOfGreenBuildPercentageOverProgressPointCalculator();

            // Reset before the early exits so each path leaves a defined total; TimeRemaining
            // keeps its default of zero on those paths.
            TotalExecutionTime = TimeSpan.Zero;

            if (!m_projectedTasks.Any())
                return;

            // A failed build or analysis task stops here with BuildFailure set and no projection
            // points added.
            if (m_projectedTasks.Any(p => p.IsBuildOrAnalysisTask && p.HasFailed))
            {
                BuildFailure = true;
                return;
            }

            // No simulation runs while any build or analysis task is still pending, nor when no
            // test tasks exist.
            if (m_projectedTasks.Any(p => p.IsBuildOrAnalysisTask && !p.IsProcessed))
                return;

            if (!m_projectedTasks.Any(p => !p.IsBuildOrAnalysisTask))
                return;

            var totalRunningTime = TimeSpan.Zero;

            // Progress is importance spent out of the maximum, so any gap between these two sums
            // counts as done before the first simulated completion.
            var potentialBuildImportance = (decimal)m_projectedTasks.Sum(p => p.MaxWeightableImportance);

            var remainingBuildImportance = (decimal)m_projectedTasks.Sum(p => p.WeightableImportance);

            m_chancePercentageOverProgressPointCalculator.AddProjectionPoint(ProjectionPoint.CreateInitialPoint(potentialBuildImportance, remainingBuildImportance));

            FillFrame();

            while (m_projectedConcurrentExecutionFrame.HasData)
            {
                var nextCompletedTaskInFrame = m_projectedConcurrentExecutionFrame.RemoveNextCompletedTaskFromFrame();

                var nextCompletedTask = nextCompletedTaskInFrame.Task;

                totalRunningTime += nextCompletedTaskInFrame.RunningTime;

                remainingBuildImportance -= nextCompletedTask.WeightableImportance;

                // E.g. potential 10 and remaining 6; a task weighing 2 finishes, leaving 4, so
                // progress is 1 - 4/10 = 0.6.
                m_chancePercentageOverProgressPointCalculator.AddProjectionPoint(ProjectionPoint.CreateTaskRelatedPoint(nextCompletedTask, totalRunningTime, 1 - remainingBuildImportance / potentialBuildImportance));

                // Dropping the finished task changes the queuedTasks snapshot that FillFrame
                // takes, which can let waiting tasks pass CanStartWithActiveTasks.
                m_projectedTasks.Remove(nextCompletedTask);

                FillFrame();
            }

            TotalExecutionTime = totalRunningTime;

            m_chancePercentageOverProgressPointCalculator.AddProjectionPoint(TotalExecutionTime);

            m_chancePercentageOverProgressPointCalculator.Complete();

            // Scales the total by the progress not yet reached at the last graphable point: a 10
            // minute total at progress 0.25 leaves 7.5 minutes.
            TimeRemaining = new TimeSpan((long)(TotalExecutionTime.Ticks*(1-m_chancePercentageOverProgressPointCalculator.ProjectionPoints[m_chancePercentageOverProgressPointCalculator.LastGraphablePoint].ProgressPercentage)));
        }

        /// <summary>
        /// Keeps one build task and one analysis task per target component. It keeps the last
        /// processed one in list order, or else the first unprocessed one, so a later pending task
        /// never displaces a processed result. Other tasks pass through unchanged, and a task
        /// flagged as both kinds counts as a build task.
        /// </summary>
        private IList<ProjectedTask> PruneRepeatingTasks(IList<ProjectedTask> projectedTasks)
        {
            var latestBuildTaskOnComponent = new Dictionary<SnapshotComponent, ProjectedTask>();
            var latestAnalysisTaskOnComponent = new Dictionary<SnapshotComponent, ProjectedTask>();

            var otherTasks = projectedTasks.ToHashSet();

            foreach (var projectedTask in projectedTasks.ToArray())
            {
                if (projectedTask.IsBuildTask)
                {
                    if (projectedTask.IsProcessed)
                        latestBuildTaskOnComponent[projectedTask.TargetComponent] = projectedTask;
                    else if (!latestBuildTaskOnComponent.ContainsKey(projectedTask.TargetComponent))
                        latestBuildTaskOnComponent[projectedTask.TargetComponent] = projectedTask;

                    otherTasks.Remove(projectedTask);
                }
                else if (projectedTask.IsAnalysisTask)
                {
                    if (projectedTask.IsProcessed)
                        latestAnalysisTaskOnComponent[projectedTask.TargetComponent] = projectedTask;
                    else if (!latestAnalysisTaskOnComponent.ContainsKey(projectedTask.TargetComponent))
                        latestAnalysisTaskOnComponent[projectedTask.TargetComponent] = projectedTask;

                    otherTasks.Remove(projectedTask);
                }
            }

            return otherTasks.Concat(latestBuildTaskOnComponent.Values).Concat(latestAnalysisTaskOnComponent.Values).ToList();
        }

        /// <summary>
        /// Fills free slots with startable test tasks; queuedTasks is captured once,
        /// so tasks removed while filling still count as active.
        /// </summary>
        public void FillFrame()
        {
            var queuedTasks = m_projectedTasks.Select(t => t.Task).ToArray();

            while (!m_projectedConcurrentExecutionFrame.IsFull)
            {
                // Picks the first unprocessed test task in list order that can start; when none
                // qualifies the loop stops, even with free slots.
                var availableTask = m_projectedTasks.FirstOrDefault(t => !t.IsProcessed && !t.IsBuildOrAnalysisTask && t.CanStartWithActiveTasks(queuedTasks));

                if (availableTask == null)
                    return;

                m_projectedConcurrentExecutionFrame.AddTaskToFrame(availableTask);
            }
        }

        public int ProgressPoint
        {
            // The setter ignores assignments because the index comes from the calculator; the
            // synchroniser reads a negative value as meaning no projection.
            get { return m_chancePercentageOverProgressPointCalculator.LastGraphablePoint; }
            set {}
        }

        public TimeSpan TotalExecutionTime
        {
            get { return m_totalExecutionTime; }
            set { m_totalExecutionTime = value; }
        }

        public TimeSpan TimeRemaining
        {
            get { return m_timeRemaining; }
            set { m_timeRemaining = value; }
        }

        public IList<ProjectionPoint> ProjectionPoints
        {
            get { return m_chancePercentageOverProgressPointCalculator.ProjectionPoints; }
            set {}
        }

        public bool BuildFailure
        {
            get { return m_buildFailure; }
            set { m_buildFailure = value; }
        }
    }
}
