/*
 * Rider reset coordinator: ResetEngine does not reset locally but publishes
 * ExternalSystemResetRequiredEvent, while start attempts pass straight to the wrapped main
 * coordinator.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.Client.EngineHosting;

public class RiderEngineResetCoordinator : IEngineResetCoordinator
{
    private IEngineResetCoordinator _mainResetCoordinator;

    public RiderEngineResetCoordinator(IEngineResetCoordinator mainResetCoordinator)
    {
        _mainResetCoordinator = mainResetCoordinator;
    }

    public void ResetEngine()
    {
        EventRouter.Publish(new ExternalSystemResetRequiredEvent());
    }

    public void AttemptToStartEngine()
    {
        _mainResetCoordinator.AttemptToStartEngine();
    }
}
