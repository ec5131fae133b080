/*
 * Routed event requesting output window initialisation, carrying no summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI
{
    public class OutputWindowInitialisationRequestedEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
