/*
 * Carries one log message string, fixed at construction; it gives no summary text.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderUnifiedLogStatement : RiderSharedEvent {
	public RiderUnifiedLogStatement(string message)
	{
		Message = message;
	}

	public string Message { get; }
	protected override string GetEventSummary()
	{
		return null;
	}
}
