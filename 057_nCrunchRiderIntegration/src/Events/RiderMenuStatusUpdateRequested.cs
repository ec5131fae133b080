/*
 * Asks for a menu item's status by integer id, and that id serves as Key.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderMenuStatusUpdateRequested : RiderSharedEvent
{
	public int Id { get; }
	public RiderMenuStatusUpdateRequested(int id)
	{
		Id = id;
	}

	public override object Key => Id;

	protected override string GetEventSummary()
	{
		return null;
	}
}
