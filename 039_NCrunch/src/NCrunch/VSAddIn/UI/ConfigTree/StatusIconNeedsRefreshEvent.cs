/*
 * Marks a routed event for refreshing status icons, with no summary text.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class StatusIconNeedsRefreshEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
