/*
 * Builds the engine initialisation task on the local grid node from the first initialisation event
 * in a grouped event list, taking that event's start and end times; a list without such an event
 * makes First throw.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class AggregateEngineInitialisationTask : AggregateTaskBase
    {
        public AggregateEngineInitialisationTask(List<CollectedEvent> groupedEventValue)
        {
            var initialisationEvent =
                groupedEventValue.OfType<CollectedAggregateInitialisationEvent>().First();
            
            StartTime = initialisationEvent.Start;
            EndTime = initialisationEvent.End;
            GridNode = GridNodeId.Local.ToString();
        }
    }
}
