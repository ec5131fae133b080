/*
 * Shared event asking for a restart of the grid node at a remote address. The event's Key is that
 * address, so requests for the same node share a key.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridNodeRestartRequestedEvent : SharedEvent
    {
        public GridNodeRestartRequestedEvent(GridAddress remoteAddress)
        {
            RemoteAddress = remoteAddress;
        }

        public override object Key
        {
            get
            {
                // Keyed by the remote address, matching the other per-node grid events.
                return RemoteAddress;
            }
        }

        public GridAddress RemoteAddress
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return RemoteAddress.ToStringWithNullTolerance();
        }
    }
}
