/*
 * Sends the status icon's image bytes as a shared Rider event. Its summary is null, so no summary
 * text describes it.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.RiderIntegration.StatusIcon
{
    public class RiderStatusIconUpdatedEvent : RiderSharedEvent
    {
        public byte[] ImageBytes { get; }
        
        public RiderStatusIconUpdatedEvent(byte[] imageBytes)
        {
            ImageBytes = imageBytes;
        }
        
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
