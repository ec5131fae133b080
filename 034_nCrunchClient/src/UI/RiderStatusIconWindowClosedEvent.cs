#if NCRUNCH1491_OR_GREATER
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class RiderStatusIconWindowClosedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
#endif
