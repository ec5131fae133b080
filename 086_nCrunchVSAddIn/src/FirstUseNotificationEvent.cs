/*
 * A routed event that carries no data and returns a null event summary.
 */
namespace nCrunch.VSAddIn
{
	using Common.EventPiping;

	public class FirstUseNotificationEvent : RoutedEvent
	{
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
