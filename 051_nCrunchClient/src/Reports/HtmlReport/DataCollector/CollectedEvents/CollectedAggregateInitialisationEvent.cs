/*
 * Collected event recording when an aggregate initialisation started and ended; the two-argument
 * constructor takes end before start.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedAggregateInitialisationEvent : CollectedEvent
    {
        public CollectedAggregateInitialisationEvent()
        {
        }

        public CollectedAggregateInitialisationEvent(DateTime end, DateTime start)
        {
            Start = start;
            End = end;
        }

        public DateTime End { get; set; }
        public DateTime Start { get; set; }
    }
}
