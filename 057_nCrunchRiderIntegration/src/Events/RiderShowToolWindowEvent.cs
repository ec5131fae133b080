/*
 * Asks that a tool window be shown, naming it by a string.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderShowToolWindowEvent : RiderSharedEvent
{
	public string ToolWindowName { get; }

	public RiderShowToolWindowEvent(string toolWindowName)
	{
		ToolWindowName = toolWindowName;
	}
	protected override string GetEventSummary()
	{
		return null;
	}
}
