/*
 * Implements ICpuCoreAffinitiser with methods that do nothing. CoreAffinitySpanInvalid always
 * reports false, so callers can use it where no affinity changes should be made.
 */
using System.Diagnostics;
using nCrunch.Common.Threading;

namespace nCrunch.Core.Threading
{
    public class NullCpuCoreAffinitiser : ICpuCoreAffinitiser
    {
        public void MarkUIThread()
        {
        }

        public void ApplyProcessorAffinityToAllThreads()
        {            
        }

        public void AssignNCrunchAffinityToCurrentThread(int[] useCores)
        {
        }

        public void RestoreNormalAffinityToCurrentThread()
        {
        }

        public void SetProcessCoreAffinity(Process process, AffinityTarget affinityTarget)
        {
        }

        public bool CoreAffinitySpanInvalid => false;
    }
}
