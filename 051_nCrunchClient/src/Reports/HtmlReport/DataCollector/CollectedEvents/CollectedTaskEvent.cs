/*
 * Collected task event that adds the task state, processing task type, collected task type and
 * target component name to the task id and grid node kept by CollectedBaseTaskEvent.
 */
using System;
using nCrunch.Client.Processing;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedTaskEvent : CollectedBaseTaskEvent
    {
        public CollectedTaskEvent()
        {
        }

        /// <summary>
        /// The first argument sets TaskType and the fifth sets ProcessingTaskType; the two are easy
        /// to swap.
        /// </summary>
        public CollectedTaskEvent(CollectedTaskType collectedTaskType, Guid taskId, string gridNodeId, TaskState taskState, ProcessingTaskType taskType, string targetComponentDteName)
            : base(taskId, gridNodeId)
        {
            TargetComponentDteName = targetComponentDteName;
            ProcessingTaskType = taskType;
            TaskType = collectedTaskType;
            State = taskState;
        }

        public string TargetComponentDteName { get; set; }
        public ProcessingTaskType ProcessingTaskType { get; set; }
        public TaskState State { get; set; }
        public CollectedTaskType TaskType { get; set; }
    }
}
