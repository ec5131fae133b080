/*
 * Satisfies ICpuCoreAffinitiser while leaving every thread's and process's CPU affinity unchanged.
 * Each method returns without doing anything, so callers can use it wherever an affinitiser is
 * required.
 */
using System.Diagnostics;
using nCrunch.Common.Threading;

namespace nCrunch.Core.Threading
{
    public class NullCpuCoreAffinitiser : ICpuCoreAffinitiser
    {
        public void MarkUIThread()
        {
            // Do nothing
        }

        public void ApplyProcessorAffinityToAllThreads()
        {
            // Do nothing
        }

        public void AssignNCrunchAffinityToCurrentThread(int[] useCores)
        {
            // Do nothing
        }

        public void RestoreNormalAffinityToCurrentThread()
        {
            // Do nothing
        }

        public void SetProcessCoreAffinity(Process process, AffinityTarget affinityTarget)
        {
            // Do nothing
        }

        /// <summary>
        /// Always false, so callers never see the core affinity span reported as invalid.
        /// </summary>
        public bool CoreAffinitySpanInvalid => false;
    }
}
