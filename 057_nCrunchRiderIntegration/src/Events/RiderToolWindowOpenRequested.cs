/*
 * Requests that a named tool window be opened. The name is Key, so requests for one window share
 * it.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderToolWindowOpenRequested : RiderSharedEvent
{
	public RiderToolWindowOpenRequested(string toolWindowName)
	{
		ToolWindowName = toolWindowName;
	}

	public string ToolWindowName { get; }
	public override object Key => ToolWindowName;

	protected override string GetEventSummary()
	{
		return null;
	}
}
