/*
 * Describes one processing task by id, expected time, priority, target component name and type;
 * read-only outside the class.
 */
using System;

namespace nCrunch.Client.Processing
{
    public class TaskInfo
    {
        public Guid TaskId { get; private set; }
        public TimeSpan ExpectedProcessingTime { get; private set; }
        public int Priority { get; private set; }
        public string TargetComponentDteName { get; private set; }
        public Type TaskType { get; private set; }
    }
}
