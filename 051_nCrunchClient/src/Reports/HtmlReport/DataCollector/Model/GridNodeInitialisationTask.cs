/*
 * A span that fills the gap after a node outage until the next task that is not an
 * AggregateOtherTask starts.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class GridNodeInitialisationTask : AggregateTaskBase
    {
        public GridNodeInitialisationTask(DateTime start, DateTime end)
        {
            StartTime = start;
            EndTime = end;
        }
    }
}
