/*
 * Routed event saying the node status for one grid server address has been updated. The address is
 * the only payload and also the summary text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridClientNodeStatusUpdatedEvent : RoutedEvent
    {
        public GridClientNodeStatusUpdatedEvent(GridAddress address)
        {
            Address = address;
        }

        public GridAddress Address
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return Address.ToString();
        }
    }
}
