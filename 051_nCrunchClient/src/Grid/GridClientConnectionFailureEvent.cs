/*
 * Routed event raised when a grid client fails to connect to a server address. The address is the
 * only payload and also the summary text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridClientConnectionFailureEvent : RoutedEvent
    {
        public GridClientConnectionFailureEvent(GridAddress address)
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
