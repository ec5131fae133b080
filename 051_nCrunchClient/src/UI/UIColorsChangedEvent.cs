/*
 * Event carrying the four new UI colours: foreground, background, secondary foreground and
 * secondary background. It derives from RiderSharedEvent rather than SharedEvent, and
 * GetEventSummary returns null.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.UI
{
    public class UIColorsChangedEvent : RiderSharedEvent
    {
        public UIColorsChangedEvent(LightweightColor newForegroundColor, LightweightColor newBackgroundColor, LightweightColor newSecondaryForegroundColor, LightweightColor newSecondaryBackgroundColor)
        {
            NewForegroundColor = newForegroundColor;
            NewBackgroundColor = newBackgroundColor;
            NewSecondaryForegroundColor = newSecondaryForegroundColor;
            NewSecondaryBackgroundColor = newSecondaryBackgroundColor;
        }

        public LightweightColor NewForegroundColor { get; private set; }

        public LightweightColor NewBackgroundColor { get; private set; }

        public LightweightColor NewSecondaryForegroundColor { get; private set; }

        public LightweightColor NewSecondaryBackgroundColor { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
