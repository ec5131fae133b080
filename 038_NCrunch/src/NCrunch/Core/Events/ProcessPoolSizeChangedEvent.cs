/*
 * Payload-free shared event published when the process pool size setting changes; it supplies no
 * summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class ProcessPoolSizeChangedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
