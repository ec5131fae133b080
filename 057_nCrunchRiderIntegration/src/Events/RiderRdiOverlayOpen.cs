/*
 * Reports that the overlay identified by this Guid was opened.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderRdiOverlayOpen : RiderSharedEvent
{
	public RiderRdiOverlayOpen(Guid guid)
	{
		Guid = guid;
	}

	public Guid Guid { get; }

	protected override string GetEventSummary()
	{
		return null;
	}
}
