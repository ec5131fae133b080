namespace nCrunch.RiderIntegration.Events;

/// <summary>
/// The build engine chosen in Rider has changed; the solution's projects go to the engine again
/// with the new one.
/// </summary>
public class RiderBuildEngineChangedEvent : RiderSharedEvent
{
	public RiderBuildEngineChangedEvent(BuildEngineId newBuildEngineId)
	{
		NewBuildEngineId = newBuildEngineId;
	}

	public BuildEngineId NewBuildEngineId { get; }

	protected override string GetEventSummary()
	{
		return null;
	}
}
