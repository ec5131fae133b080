/*
 * Signals readiness to accept tool window requests; it carries no data.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderReadyToAcceptToolWindowRequests : RiderSharedEvent {
	protected override string GetEventSummary()
	{
		return null;
	}
}
