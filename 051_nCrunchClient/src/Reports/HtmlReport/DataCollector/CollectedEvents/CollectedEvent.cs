/*
 * Base of the collected report events; stamps each one with local DateTime.Now on construction,
 * which the public setter can overwrite.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public abstract class CollectedEvent
    {
        protected CollectedEvent()
        {
            CollectedOn = DateTime.Now;
        }

        public DateTime CollectedOn { get; set; }
    }
}
