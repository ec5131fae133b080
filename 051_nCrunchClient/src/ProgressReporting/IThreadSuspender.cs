/*
 * Suspends a thread for the given delay value.
 */
namespace nCrunch.Client.ProgressReporting
{
    public interface IThreadSuspender
    {
        void Suspend(int delay);
    }
}
