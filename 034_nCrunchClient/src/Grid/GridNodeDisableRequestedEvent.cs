/*
 * Shared event carrying the grid address of a node to disable; NodeEnablementTracker handles it by
 * adding that address to its disabled set, and the summary is the address text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridNodeDisableRequestedEvent : SharedEvent
    {
        private GridAddress _Address;

        public GridNodeDisableRequestedEvent(GridAddress address)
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
            return Address.ToString();
        }
    }
}
