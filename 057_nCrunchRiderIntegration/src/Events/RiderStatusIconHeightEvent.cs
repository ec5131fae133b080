/*
 * Carries a status icon height as an integer, fixed at construction.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderStatusIconHeightEvent : RiderSharedEvent
{
	public int Height { get; }

	public RiderStatusIconHeightEvent(int height)
	{
		Height = height;
	}

	protected override string GetEventSummary()
	{
		return null;
	}
}
