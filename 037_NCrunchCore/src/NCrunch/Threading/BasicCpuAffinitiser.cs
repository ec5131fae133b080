/*
 * Applies CPU core affinity per thread and to processes. Assigning records the cores against the
 * current thread in the CpuCoreAllocator and sets a matching thread affinity mask; restoring
 * undoes both. A process is given the cores held by the calling thread. UI-thread marking and
 * applying affinity to all threads do nothing here.
 */
using nCrunch.Common;
using nCrunch.Common.Threading;
using nCrunch.Core.ProcessManagement;
using nCrunch.TestRuntime.DotNetCore;
using System.Diagnostics;

namespace nCrunch.Threading
{
    public class BasicCpuAffinitiser : ICpuCoreAffinitiser
    {
        public void MarkUIThread()
        {
            // Not required
        }

        public void ApplyProcessorAffinityToAllThreads()
        {
            // Not required
        }

        public void AssignNCrunchAffinityToCurrentThread(int[] useCores)
        {
            // A null or empty core list leaves affinity unchanged.
            if (useCores is not { Length: > 0 })
                return;

            ServiceLocator.Get<CpuCoreAllocator>().AllocateCoresToCurrentThread(useCores);
            CpuAffinityController.Instance.SetCurrentThreadAffinity(CpuAffinityController.Instance.BuildAffinityMask(useCores));
        }

        public void RestoreNormalAffinityToCurrentThread()
        {
            // Nothing is done unless cores were assigned to this thread.
            if (CpuCoreAllocator.CoresAllocatedToCurrentThread == null)
                return;
            
            CpuAffinityController.Instance.RestoreCurrentThreadCpuAffinity();
            ServiceLocator.Get<CpuCoreAllocator>().ReleaseCoresFromCurrentThread();
        }

        public void SetProcessCoreAffinity(Process process, AffinityTarget affinityTarget)
        {
            // Without cores assigned to the calling thread the process keeps its affinity.
            if (CpuCoreAllocator.CoresAllocatedToCurrentThread == null)
                return;

            CpuAffinityController.Instance.SetProcessCpuAffinity(process.Handle, (uint)process.Id, CpuCoreAllocator.CoresAllocatedToCurrentThread);
        }

        public bool CoreAffinitySpanInvalid => false;
    }
}
