/*
 * Contract for tying threads and processes to CPU cores. It covers assigning and restoring the
 * calling thread's affinity, setting a process's affinity by AffinityTarget, and reporting an
 * invalid core span.
 */
using System.Diagnostics;

namespace nCrunch.Common.Threading
{
    public interface ICpuCoreAffinitiser
    {
        void MarkUIThread();

        void ApplyProcessorAffinityToAllThreads();

        void AssignNCrunchAffinityToCurrentThread(int[] useCores);

        void RestoreNormalAffinityToCurrentThread();

        void SetProcessCoreAffinity(Process process, AffinityTarget affinityTarget);

        bool CoreAffinitySpanInvalid { get; }
    }
}
