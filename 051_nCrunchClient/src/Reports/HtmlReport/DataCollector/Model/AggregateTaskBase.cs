/*
 * Holds the time span, node, completeness, state and attempt number shared by every task on a
 * track.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class AggregateTaskBase
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string GridNode { get; protected set; }
        public bool CompleteTask { get; protected set; }
        public AggregateTaskState State { get; set; }

        /// <summary>
        /// Example: a start of 10s and an end of 12.5s give 2.5.
        /// </summary>
        public double TotalDurationInSeconds => (EndTime - StartTime).TotalSeconds;
        public int Attempt { get; set; }

        public AggregateTaskBase()
        {
            CompleteTask = true;
            State = AggregateTaskState.Done;
            Attempt = 1;
        }
    }
}
