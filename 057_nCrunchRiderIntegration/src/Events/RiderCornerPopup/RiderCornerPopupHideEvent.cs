/*
 * Signals that the corner popup should hide; it carries no data.
 */
namespace nCrunch.RiderIntegration.Events.RiderCornerPopup;

public class RiderCornerPopupHideEvent : RiderSharedEvent {
	protected override string GetEventSummary()
	{
		return null;
	}
}
