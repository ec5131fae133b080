/*
 * An event that carries the new foreground and background colours; its summary joins the string
 * forms of the two colours with a colon.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core;


namespace nCrunch.Client.UI
{
    public class VsColorSchemeChangedEvent : RiderSharedEvent
    {
        public VsColorSchemeChangedEvent( LightweightColor foregroundColor, LightweightColor backgroundColor )
        {
            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;
        }

        public LightweightColor ForegroundColor { get; private set; }
        public LightweightColor BackgroundColor { get; private set; }

        protected override string GetEventSummary()
        {
            return ForegroundColor + ":" + BackgroundColor;
        }
    }
}
