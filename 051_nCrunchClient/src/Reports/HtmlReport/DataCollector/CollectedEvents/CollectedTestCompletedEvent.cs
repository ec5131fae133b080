/*
 * Collected event for a finished task run, holding the CollectedTests it ran and whether the task
 * succeeded; the constructor takes the grid node before the task id, the reverse of the base
 * constructor.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedTestCompletedEvent : CollectedBaseTaskEvent
    {
        public CollectedTestCompletedEvent()
        {
        }

        public CollectedTestCompletedEvent(string gridNodeId, Guid taskId, bool taskSucceeded, CollectedTests completedTests) : base(taskId, gridNodeId)
        {
            TaskSucceeded = taskSucceeded;
            CompletedTests = completedTests;
        }

        public CollectedTests CompletedTests { get; set; }
        public bool TaskSucceeded { get; set; }
    }
}
