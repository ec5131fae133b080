/*
 * Shared event carrying the grid address of a node to enable again; NodeEnablementTracker handles
 * it by removing the address from its disabled set, and the summary uses ToStringWithNullTolerance
 * on the address.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridNodeEnableRequestedEvent : SharedEvent
    {
        private GridAddress _Address;

        public GridNodeEnableRequestedEvent(GridAddress address)
        {
            Address = address;
        }

        public GridAddress Address
        {
            get { return _Address; }
            private set { _Address = value; }
        }

        protected override string GetEventSummary()
        {
            return Address.ToStringWithNullTolerance();
        }
    }
}
