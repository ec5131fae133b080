/*
 * Routed event that carries the grid address of a node asked to disconnect, and summarises itself
 * by that address.
 */
using nCrunch.Common;
using nCrunch.Core.Grid;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Grid
{
    public class GridNodeDisconnectRequestedEvent : RoutedEvent
    {		
		public GridAddress Address { get; private set; }
		
		private void SetAddress(GridAddress address)
		{
			this.Address = address;
		}

        protected override string GetEventSummary()
        {
            // Address must be set before the summary is requested, because ToString is called on
            // it directly.
            return Address.ToString();
        }
    }
}
