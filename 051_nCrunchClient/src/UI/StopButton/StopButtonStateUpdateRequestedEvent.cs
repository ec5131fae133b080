/*
 * A shared event that carries a requested stop button state, and uses that state as its summary
 * text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.StopButton
{
    public class StopButtonStateUpdateRequestedEvent : SharedEvent
	{
		public StopButtonStateUpdateRequestedEvent(StopButtonState newState)
	    {
	        NewState = newState;
	    }

	    public StopButtonState NewState { get; private set; }

	    protected override string GetEventSummary() => NewState.ToString();
    }
}
