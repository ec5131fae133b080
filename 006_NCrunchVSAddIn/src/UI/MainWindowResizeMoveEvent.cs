/*
 * Routed event announcing a main window resize or move, with no summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI
{
    public class MainWindowResizeMoveEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
