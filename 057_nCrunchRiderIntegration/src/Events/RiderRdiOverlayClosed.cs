/*
 * Reports that the overlay identified by this Guid was closed.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderRdiOverlayClosed : RiderSharedEvent
{
	public RiderRdiOverlayClosed(Guid guid)
	{
		Guid = guid;
	}

	public Guid Guid { get; }

	protected override string GetEventSummary()
	{
		return null;
	}
}
