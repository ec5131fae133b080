/*
 * Lifecycle of an initialisation queue task: pending, running, then complete.
 */
namespace nCrunch.Client.Initialisation
{
    public enum InitQueueTaskState
    {
        Pending = 0,
        Running = 1,
        Complete = 2
    }
}
