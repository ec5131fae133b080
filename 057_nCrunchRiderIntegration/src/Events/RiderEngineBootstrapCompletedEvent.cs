/*
 * Signals that engine bootstrap has completed; it carries no data.
 */
using nCrunch.RiderIntegration;

namespace nCrunch.RiderIntegration.Events;

public class RiderEngineBootstrapCompletedEvent : RiderSharedEvent
{
	protected override string GetEventSummary()
	{
		return null;
	}
}
