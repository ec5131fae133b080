/*
 * Signals that the system is enabled; it carries no data.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderSystemEnabledEvent : RiderSharedEvent {
	protected override string GetEventSummary()
	{
		return null;
	}
}
