/*
 * Carries the identifier of a corner popup callback, fixed when the event is built.
 */
namespace nCrunch.RiderIntegration.Events.RiderCornerPopup;

public class RiderCornerPopupCallBackEvent : RiderSharedEvent {
	public Guid GlobalIdentifier { get; }
	public RiderCornerPopupCallBackEvent(Guid globalIdentifier) {
		GlobalIdentifier = globalIdentifier;
	}
	protected override string GetEventSummary()
	{
		return null;
	}
} 
