/*
 * Ties NCrunch work to chosen CPU cores. It pins the calling thread to the requested cores and
 * records that allocation with CpuCoreAllocator. It can later restore the thread's affinity and
 * release the cores, or apply the current thread's allocated cores to a given process. Marking the
 * UI thread and applying affinity to all threads do nothing here.
 */
using System.Diagnostics;
using nCrunch.Common;
using nCrunch.Common.Threading;
using nCrunch.Core.ProcessManagement;
using nCrunch.TestRuntime;

namespace nCrunch.Threading
{
    public class BasicCpuAffinitiser : ICpuCoreAffinitiser
    {
        public void MarkUIThread()
        {
        }

        public void ApplyProcessorAffinityToAllThreads()
        {
        }

        public void AssignNCrunchAffinityToCurrentThread(int[] useCores)
        {
            // A null or empty core list leaves the thread's allocation and affinity untouched.
            if (useCores?.Length > 0)
            {
                ServiceLocator.Get<CpuCoreAllocator>().AllocateCoresToCurrentThread(useCores);

                var cpuAffinityController = CpuAffinityController.Instance;
                cpuAffinityController.SetCurrentThreadAffinity(cpuAffinityController.BuildAffinityMask(useCores), false);
            }
        }

        public void RestoreNormalAffinityToCurrentThread()
        {
            // A thread with no recorded allocation has nothing to restore or release.
            if (CpuCoreAllocator.CoresAllocatedToCurrentThread == null)
                return;

            // Affinity is restored before the cores are released, and the release clears the
            // allocation that this method and SetProcessCoreAffinity check.
            CpuAffinityController.Instance.RestoreCurrentThreadCpuAffinity();
            ServiceLocator.Get<CpuCoreAllocator>().ReleaseCoresFromCurrentThread();
        }

        public void SetProcessCoreAffinity(Process process, AffinityTarget affinityTarget)
        {
            // A process started from a thread without allocated cores keeps its default affinity.
            if (CpuCoreAllocator.CoresAllocatedToCurrentThread == null)
                return;

            CpuAffinityController.Instance.SetProcessCpuAffinity(process.Handle, (uint)process.Id, CpuCoreAllocator.CoresAllocatedToCurrentThread);
        }

        public bool CoreAffinitySpanInvalid => false;
    }
}
