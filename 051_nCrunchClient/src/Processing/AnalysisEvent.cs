/*
 * Abstract routed event base that carries the snapshot component and grid node an analysis
 * concerns; the component can be reassigned later, the grid node cannot.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;

namespace nCrunch.Client.Processing
{
    public abstract class AnalysisEvent : RoutedEvent
    {
        protected AnalysisEvent(SnapshotComponent component, GridNodeId gridNode)
        {
            Component = component;
            GridNode = gridNode;
        }

        public SnapshotComponent Component { get; set; }
        public GridNodeId GridNode { get; private set; }
    }
}
