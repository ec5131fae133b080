/*
 * Builds a finished task of another client from the first aggregate grid task event it is given,
 * copying its node, start, end and remote host or IP, and marking it done; any further events are
 * ignored.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class AggregateOtherTask : AggregateTaskBase
    {
        public string RemoteAddressHostOrIp { get; }

        public AggregateOtherTask(IEnumerable<CollectedGridTaskAggregateEvent> eventsForTask)
        {
            var aggregateEvent = eventsForTask.First();
            GridNode = aggregateEvent.GridNode;
            StartTime = aggregateEvent.Start;
            EndTime = aggregateEvent.End;
            State = AggregateTaskState.Done;
            RemoteAddressHostOrIp = aggregateEvent.RemoteAddressHostOrIp;
        }
    }
}
