/*
 * Routed event with no summary, published to ask for the output window pane to be initialised.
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
