/*
 * Reports a named tool window's new scaling factor together with its integer width and height. The
 * tool window name is Key, so changes for different windows have distinct Keys.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderToolWindowScalingChangedEvent : RiderSharedEvent
{
	public string ToolWindowName { get; }
	public double ScalingFactor { get; }
	public int Width { get; }
	public int Height { get; }

	public RiderToolWindowScalingChangedEvent(string toolWindowName, double scalingFactor, int width, int height)
	{
		ToolWindowName = toolWindowName;
		ScalingFactor = scalingFactor;
		Width = width;
		Height = height;
	}
	public override object Key => ToolWindowName;
	protected override string GetEventSummary()
	{
		return null;
	}
}
