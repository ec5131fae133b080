/*
 * Collected event pairing a grid node name with a CollectedGridNodeEventType value; the
 * parameterless constructor leaves both at defaults.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedGridNodeEvent : CollectedEvent
    {
        public CollectedGridNodeEvent()
        {
        }

        public CollectedGridNodeEvent(string gridGridNode, CollectedGridNodeEventType type)
        {
            Type = type;
            GridNode = gridGridNode;
        }

        public CollectedGridNodeEventType Type { get; set; }
        public string GridNode { get; set; }
    }
}
