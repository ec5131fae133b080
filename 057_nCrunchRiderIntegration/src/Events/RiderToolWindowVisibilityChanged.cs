/*
 * Reports whether a named tool window is now visible. The name is Key. Note that the constructor
 * takes the flag before the name.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderToolWindowVisibilityChanged : RiderSharedEvent
{
	public string ToolWindowName { get; }
	public override object Key => ToolWindowName;
	public bool IsVisible { get; }

	public RiderToolWindowVisibilityChanged(bool isVisible, string toolWindowName)
	{
		ToolWindowName = toolWindowName;
		IsVisible = isVisible;
	}
	protected override string GetEventSummary()
	{
		return null;
	}
}
