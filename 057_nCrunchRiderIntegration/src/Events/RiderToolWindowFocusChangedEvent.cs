/*
 * Reports a change in a named tool window's focus. It says whether the window is focussed or
 * floating and holds a native-sized IDE window handle. The tool window name is Key.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderToolWindowFocusChangedEvent : RiderSharedEvent
{
	public string ToolWindowName { get; }
	public bool Focussed { get; }
	public nint IdeWindow { get; }
	public bool Floating { get; }

	public RiderToolWindowFocusChangedEvent(string toolWindowName, bool focussed, nint ideWindow, bool floating)
	{
		ToolWindowName = toolWindowName;
		Focussed = focussed;
		IdeWindow = ideWindow;
		Floating = floating;
	}
	protected override string GetEventSummary()
	{
		return null;
	}

	public override object Key => ToolWindowName;
}
