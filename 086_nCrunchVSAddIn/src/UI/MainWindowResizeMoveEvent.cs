/*
 * Routed event type that carries no data; its summary is null, so it contributes no summary text.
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
