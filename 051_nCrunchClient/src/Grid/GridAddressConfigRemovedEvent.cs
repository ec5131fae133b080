/*
 * Shared event carrying the grid address whose configuration was removed; its summary is that
 * address's text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridAddressConfigRemovedEvent : SharedEvent
    {
        public GridAddressConfigRemovedEvent(GridAddress address)
        {
            Address = address;
        }

        public GridAddress Address { get; private set; }

        protected override string GetEventSummary()
        {
            // A null address passed to the constructor would fail here.
            return Address.ToString();
        }
    }
}
