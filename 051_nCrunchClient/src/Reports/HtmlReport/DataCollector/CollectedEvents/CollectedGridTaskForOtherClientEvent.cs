/*
 * Collected event pairing a grid node with a list of CollectedOtherGridTask entries; the
 * constructor stores the caller's list itself, so later changes to that list show in the event.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedGridTaskForOtherClientEvent : CollectedEvent
    {
        public CollectedGridTaskForOtherClientEvent()
        {
        }

        public CollectedGridTaskForOtherClientEvent(string gridNode, List<CollectedOtherGridTask> collectedOtherGridTasks)
        {
            CollectedOtherGridTasks = collectedOtherGridTasks;
            GridNode = gridNode;
        }

        public string GridNode { get; set; }
        public List<CollectedOtherGridTask> CollectedOtherGridTasks { get; set; }
    }
}
