/*
 * A placeholder span that fills idle time between tasks on a track, or before or after them.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class FillerAggregateTask : AggregateTaskBase
    {
        public FillerAggregateTask(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
