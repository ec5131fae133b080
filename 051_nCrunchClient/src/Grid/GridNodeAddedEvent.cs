/*
 * Shared event announcing a grid node joining, carrying both its node id and its network address.
 * The summary shows only the node id.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridNodeAddedEvent : SharedEvent
    {
        public GridNodeAddedEvent(GridNodeId nodeId, GridAddress nodeAddress)
        {
            NodeId = nodeId;
            NodeAddress = nodeAddress;
        }

        public GridNodeId NodeId
        {
            get;
            private set;
        }

        public GridAddress NodeAddress
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return NodeId.ToString();
        }
    }
}
