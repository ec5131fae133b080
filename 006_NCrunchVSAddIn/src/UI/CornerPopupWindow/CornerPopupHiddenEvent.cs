/*
 * Routed event type that marks the corner popup window as hidden and carries only a fixed summary
 * text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public class CornerPopupHiddenEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return "nCrunch popup window has been hidden";
        }
    }
}
