/*
 * Collected event describing one task on a grid node, with its start and end times and a remote
 * host-or-IP string. It derives from CollectedEvent rather than CollectedBaseTaskEvent, so it
 * declares its own TaskId and GridNode.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedGridTaskAggregateEvent : CollectedEvent
    {
        public CollectedGridTaskAggregateEvent()
        {
        }

        public CollectedGridTaskAggregateEvent(Guid taskId, string gridNode, DateTime start, DateTime end, string remoteAddressHostOrIp)
        {
            TaskId = taskId;
            GridNode = gridNode;
            Start = start;
            End = end;
            RemoteAddressHostOrIp = remoteAddressHostOrIp;
        }

        public string RemoteAddressHostOrIp { get; set; }
        public DateTime End { get; set; }
        public DateTime Start { get; set; }
        public string GridNode { get; set; }
        public Guid TaskId { get; set; }
    }
}
