/*
 * Pairs a window handle with a tool window name for transfer. The name, not the handle, is Key.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderToolWindowTransfer : RiderSharedEvent
{
	public RiderToolWindowTransfer(IntPtr windowHandle, string toolWindowName)
	{
		WindowHandle = windowHandle;
		ToolWindowName = toolWindowName;
	}

	public IntPtr WindowHandle { get; }
	public string ToolWindowName { get; }

	public override object Key => ToolWindowName;
	protected override string GetEventSummary()
	{
		return null;
	}
}
