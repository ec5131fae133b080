/*
 * Routed event that carries the grid address of a node asked to connect, and summarises itself by
 * that address.
 */
using nCrunch.Common;
using nCrunch.Core.Grid;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Grid
{
    public class GridNodeConnectRequestedEvent : RoutedEvent
    {		
		public GridAddress Address { get; private set; }
		
		/// <summary>
		/// Address has a private setter, so only code inside this class can assign it.
		/// </summary>
		private void SetAddress(GridAddress address)
		{
			this.Address = address;
		}

        protected override string GetEventSummary()
        {
            return Address.ToStringWithNullTolerance();
        }
    }
}
