/*
 * Lets callers reset the engine or attempt to start it.
 */
namespace nCrunch.Client.EngineHosting
{
    public interface IEngineResetCoordinator
    {
        void ResetEngine();
        void AttemptToStartEngine();
    }
}
