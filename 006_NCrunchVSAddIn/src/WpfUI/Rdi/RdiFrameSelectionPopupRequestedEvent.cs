/*
 * Routed event requesting the frame selection popup at a position, with the parent window handle
 * and popup info.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiFrameSelectionPopupRequestedEvent : RoutedEvent
    {
        public RdiFrameSelectionPopupRequestedEvent(System.Drawing.Point position, System.IntPtr parentWindow, RdiFrameSelectionPopupInfo popupInfo)
        {
            PopupInfo = popupInfo;
            Position = position;
            ParentWindow = parentWindow;
        }

        public System.Drawing.Point Position { get; private set; }

        public System.IntPtr ParentWindow { get; private set; }

        public RdiFrameSelectionPopupInfo PopupInfo { get; }

        /// <summary>
        /// Returns null, so this event supplies no summary text.
        /// </summary>
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
