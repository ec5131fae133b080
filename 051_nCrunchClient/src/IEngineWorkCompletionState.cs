/*
 * Reports through a single flag whether the engine's work has completed.
 */
namespace nCrunch.Client
{
    public interface IEngineWorkCompletionState
    {
        bool WorkIsCompleted { get; }
    }
}
