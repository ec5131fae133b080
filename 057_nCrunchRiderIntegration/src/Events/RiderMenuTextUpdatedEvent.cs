/*
 * Carries new text for the menu item with the given integer id.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderMenuTextUpdatedEvent : RiderSharedEvent
{
	public string Text { get; }
	public int Id { get; }
	public RiderMenuTextUpdatedEvent(int id, string text)
	{
		Id = id;
		Text = text;
	}
	protected override string GetEventSummary()
	{
		return null;
	}
}
