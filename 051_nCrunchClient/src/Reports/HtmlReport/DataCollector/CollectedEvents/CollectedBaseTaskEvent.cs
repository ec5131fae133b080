/*
 * Base for collected events about one task, holding its id and its grid node as a string; the
 * parameterless constructor leaves both at defaults.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedBaseTaskEvent : CollectedEvent
    {
        public CollectedBaseTaskEvent()
        {
        }

        public CollectedBaseTaskEvent(Guid taskId, string gridNodeId)
        {
            TaskId = taskId;
            GridNode = gridNodeId;
        }

        public string GridNode { get; set; }
        public Guid TaskId { get; set; }
    }
}
