/*
 * Routed event requesting the data point search popup at a position, carrying the parent window
 * handle and the popup info.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiDataPointSearchPopupRequestedEvent : RoutedEvent
    {
        public RdiDataPointSearchPopupRequestedEvent(System.Drawing.Point position, System.IntPtr parentWindow,RdiDataPointSearchPopupInfo popupInfo)
        {
            PopupInfo = popupInfo;
            Position = position;
            ParentWindow = parentWindow;
        }

        public System.Drawing.Point Position { get; private set; }

        public System.IntPtr ParentWindow { get; private set; }

        public RdiDataPointSearchPopupInfo PopupInfo { get; }

        /// <summary>
        /// Returns null, so this event supplies no summary text.
        /// </summary>
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
