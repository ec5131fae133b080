/*
 * Asks for the status icon window at integer X and Y coordinates.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderStatusIconWindowRequestedEvent : RiderSharedEvent
{
	public int X { get; }
	public int Y { get; }

	public RiderStatusIconWindowRequestedEvent(int x, int y)
	{
		Y = y;
		X = x;
	}

	protected override string GetEventSummary()
	{
		return null;
	}
}
