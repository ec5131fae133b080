/*
 * Declares a distinct routed event type that carries no data.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI
{
    public class UIColorsChangedEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
