/*
 * A span during which a grid node was disconnected, tied to that node's name.
 */
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class GridNodeDisconnectedTask : AggregateTaskBase
    {
        public GridNodeDisconnectedTask(string gridNode, DateTime startTime, DateTime endTime)
        {
            GridNode = gridNode;
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
