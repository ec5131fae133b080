/*
 * Signals that the status icon window closed; it carries no data.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderStatusIconWindowClosedEvent : RiderSharedEvent
{
	protected override string GetEventSummary()
	{
		return null;
	}
}
