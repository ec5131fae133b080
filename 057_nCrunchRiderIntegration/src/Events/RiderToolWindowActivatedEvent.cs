/*
 * Reports that a named tool window was activated. The name is Key, so two events for the same
 * window share a Key.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderToolWindowActivatedEvent : RiderSharedEvent
{
	public string ToolWindowName { get; }

	public RiderToolWindowActivatedEvent(string toolWindowName)
	{
		ToolWindowName = toolWindowName;
	}
	protected override string GetEventSummary()
	{
		return null;
	}

	public override object Key => ToolWindowName;
}
