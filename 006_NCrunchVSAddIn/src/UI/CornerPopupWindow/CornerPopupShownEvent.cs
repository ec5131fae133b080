using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Published from ApplyLayout once a layout has been put on the window.
    /// </summary>
    public class CornerPopupShownEvent : RoutedEvent
    {
        /// <summary>
        /// The actual width of the window that was shown, which may differ from the designed width due to
        /// custom borders, scaling, etc.
        /// </summary>
        public int WindowWidth { get; }

        /// <summary>
        /// The width passed in is the window width as it is after the layout was applied.
        /// </summary>
        public CornerPopupShownEvent(int windowWidth)
        {
            WindowWidth = windowWidth;
        }

        protected override string GetEventSummary()
        {
            return "nCrunch popup window has been shown";
        }
    }
}
