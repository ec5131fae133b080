/*
 * Snapshot of local processing-queue activity, with counts fixed at construction. It records the
 * build, analysis and test tasks in progress, the test threads they use, and the tests still
 * waiting in unprocessed test tasks. Empty is the default struct, so all of its counts are zero.
 */
using System;
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Common;

namespace nCrunch.Client.UI.EngineState
{
    [Serializable]
    public struct StatusTaskCounts
    {
        public StatusTaskCounts(IProcessingQueue processingQueue)
        {
            var tasksInProgress = processingQueue.GetTasksInProgress();
            BuildTasksInProgress = tasksInProgress.OfType<LocalBuildTask>().Count();
            AnalysisTasksInProgress = tasksInProgress.OfType<LocalAnalysisTask>().Count();
            TestTasksInProgress = tasksInProgress.OfType<LocalTestExecutionTask>().Count();
            // Sums each in-progress test task's ThreadCount and casts the total to int.
            TestThreadsInProgress = (int) tasksInProgress.OfType<LocalTestExecutionTask>().Sum(t => t.ThreadCount);

            var testsInQueue = 0;
            foreach (var t in processingQueue.Tasks)
            {
                if (t is LocalTestExecutionTask && !t.IsProcessed)
                    testsInQueue += ((LocalTestExecutionTask) t).TestCount;
            }

            TestsInQueue = testsInQueue;
        }

        public int BuildTasksInProgress { get; private set; }
        public int AnalysisTasksInProgress { get; private set; }
        public int TestTasksInProgress { get; private set; }
        public int TestThreadsInProgress { get; private set; }
        public int TestsInQueue { get; private set; }
        /// <summary>
        /// Build and analysis tasks count as one thread each and test tasks by their threads; 1
        /// build task and test tasks of 4 and 2 threads give 7.
        /// </summary>
        public int TotalThreadsInProgress { get { return BuildTasksInProgress + AnalysisTasksInProgress + TestThreadsInProgress; } }

        public static readonly StatusTaskCounts Empty = new StatusTaskCounts();
    }
}
