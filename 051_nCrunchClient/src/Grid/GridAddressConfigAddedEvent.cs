/*
 * Shared event carrying the applied server reference of an added grid address configuration; its
 * summary is that reference's text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Grid
{
    public class GridAddressConfigAddedEvent : SharedEvent
    {
        public GridAddressConfigAddedEvent(AppliedGridServerReference serverReference)
        {
            ServerReference = serverReference;
        }

        public AppliedGridServerReference ServerReference { get; private set; }

        protected override string GetEventSummary()
        {
            // The summary relies on the constructor having received a non-null reference.
            return ServerReference.ToString();
        }
    }
}
