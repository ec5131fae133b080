/*
 * Carries a window handle received from the main window; the handle is fixed at construction.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderMainWindowEventHandleReceivedEvent : RiderSharedEvent
{
	public IntPtr Handle { get; }

	public RiderMainWindowEventHandleReceivedEvent(IntPtr handle)
	{
		Handle = handle;
	}
	protected override string GetEventSummary()
	{
		return null;
	}
}
