/*
 * Shared event saying the errors of the grid node at an address were cleared. Its Key is that
 * address, so events for the same node share a key.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridNodeErrorsClearedEvent : SharedEvent
    {
        public GridNodeErrorsClearedEvent(GridAddress nodeAddress)
        {
            NodeAddress = nodeAddress;
        }

        public override object Key
        {
            get
            {
                // Returns the address itself as the key, so two events for one node compare by
                // address equality.
                return NodeAddress;
            }
        }

        public GridAddress NodeAddress
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return NodeAddress.ToStringWithNullTolerance();
        }
    }
}
