/*
 * Signals that the solution is fully loaded, with the BuildEngineId given at construction.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderSolutionIsFullyLoaded : RiderSharedEvent
{
	public RiderSolutionIsFullyLoaded(BuildEngineId buildEngineId)
	{
		BuildEngineId = buildEngineId;
	}

	public BuildEngineId BuildEngineId { get; }

	protected override string GetEventSummary()
	{
		return null;
	}
}
