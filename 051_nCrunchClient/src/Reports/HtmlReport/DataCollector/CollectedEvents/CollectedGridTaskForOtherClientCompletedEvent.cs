/*
 * Collected event holding a task id and a grid node; the constructor takes the id first, and the
 * parameterless one leaves both at defaults.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedGridTaskForOtherClientCompletedEvent : CollectedEvent
    {
        public CollectedGridTaskForOtherClientCompletedEvent()
        {
        }

        public CollectedGridTaskForOtherClientCompletedEvent(Guid taskId, string gridNode)
        {
            GridNode = gridNode;
            TaskId = taskId;
        }

        public Guid TaskId { get; set; }
        public string GridNode { get; set; }
    }
}
