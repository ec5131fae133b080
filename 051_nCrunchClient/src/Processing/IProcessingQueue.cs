/*
 * Queue of local processing tasks that is also a background task processor. Tasks are queued,
 * reprioritised, removed by predicate, and looked up for their dependencies. The queue as a whole
 * can be activated or deactivated. Grid nodes pull work through FetchTaskForGridProcessing, which
 * is given the node's lane, resources in use, capabilities, test filter and thread limits.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Core.Grid;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Core.Processing;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
    public interface IProcessingQueue : IBackgroundTaskProcessor
    {
        void QueueTasks(IEnumerable<LocalProcessingTask> tasks);
        void AdjustPriorityOfTasks(IEnumerable<LocalProcessingTask> tasks);
        void TaskPriorityChanged(LocalProcessingTask task);
        IList<LocalProcessingTask> Tasks { get; }
        void RemoveTasks(Func<LocalProcessingTask, bool> func);
        void MarkTaskAsNoLongerExecutingOnGrid(LocalProcessingTask task);
        void Activate(bool adjustTaskPrioritisation);
        void Deactivate();
        TaskFetchResult FetchTaskForGridProcessing(GridNodeLane nodeLane, ResourceUsageStamp resourcesInUseByGridNode, CapabilitySet nodeCapabilities, SelectorNode testFilter, int maxThreads, int availableThreads);
        IList<LocalProcessingTask> GetTasksInProgress();
        bool UnprocessedWorkExists(QueueTaskSearchConditions taskSearchConditions);
        TaskDependencyState GetDependenciesForTask(LocalProcessingTask task);
        /// <summary>
        /// Returns an IDisposable, so a batch of task changes can be scoped with a using block.
        /// </summary>
        IDisposable PerformBatchUpdateOfTasks();
    }
}
