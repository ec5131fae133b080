/*
 * Carries a request to open a frame selection popup: the screen point, the native handle of the
 * parent window and the popup's data.
 */
using System;
using System.Drawing;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiFrameSelectionPopupRequestedEvent : RoutedEvent
    {
        public Point Position { get; private set; }
        public IntPtr ParentWindow { get; private set; }
        public RdiFrameSelectionPopupInfo PopupInfo { get; }

        public RdiFrameSelectionPopupRequestedEvent(Point position, IntPtr parentWindow, RdiFrameSelectionPopupInfo popupInfo)
        {
            PopupInfo = popupInfo;
            Position = position;
            ParentWindow = parentWindow;
        }

        /// <summary>
        /// Returns null, so this event contributes no summary text.
        /// </summary>
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
