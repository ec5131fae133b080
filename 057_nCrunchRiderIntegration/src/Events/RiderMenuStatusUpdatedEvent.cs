/*
 * Reports a menu item's state by integer id: whether it is visible, enabled and checked. No Key
 * override is shown.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderMenuStatusUpdatedEvent : RiderSharedEvent
{
	public bool CheckedState { get; }
	public bool Visible { get; }
	public bool Enabled { get; }
	public int Id { get; }

	public RiderMenuStatusUpdatedEvent(int id, bool visible, bool enabled, bool checkedState)
	{
		CheckedState = checkedState;
		Enabled = enabled;
		Visible = visible;
		Id = id;
	}
	protected override string GetEventSummary()
	{
		return null;
	}
}
