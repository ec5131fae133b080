/*
 * Routed event that carries one grid address for a node to enable; its summary text comes from
 * ToStringWithNullTolerance on that address.
 */
using nCrunch.Common;
using nCrunch.Core.Grid;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Grid
{
    public class GridNodeEnableEvent : RoutedEvent
    {
        private GridAddress _address;

        public GridAddress Address => _address;

        private void SetAddress(GridAddress address) => _address = address;

        protected override string GetEventSummary() => Address.ToStringWithNullTolerance();
    }
}
