/*
 * Declares two calls: mark the UI thread, and apply processor affinity to all threads.
 */
namespace nCrunch.VSAddIn.Threading
{
    public interface IThreadProcessorAffinityController
    {
        void MarkUIThread();
        void ApplyProcessorAffinityToAllThreads();
    }
}
