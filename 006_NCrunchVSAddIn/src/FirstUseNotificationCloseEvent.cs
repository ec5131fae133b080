/*
 * Data-less routed event for closing the first-use notification, with a null summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
	public class FirstUseNotificationCloseEvent : RoutedEvent
	{
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
