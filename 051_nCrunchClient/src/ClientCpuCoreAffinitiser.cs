using System.Diagnostics;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Threading;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.Threading;

namespace nCrunch.Client
{
    /// <summary>
    /// Splits the machine's cores between the IDE and NCrunch as the client settings assign them:
    /// the IDE process takes the IDE cores, the engine and the processes it starts take NCrunch's
    /// cores, each only where the assignment mode covers it. A process started from a queue thread
    /// that holds the cores of a lane runs on those cores instead.
    /// </summary>
    public class ClientCpuCoreAffinitiser : ICpuCoreAffinitiser
    {
        /// <summary>
        /// Windows puts at most 64 cores in one processor group.
        /// </summary>
        private const int CoresPerProcessorGroup = 64;

        private readonly CpuAffinityAssignmentMode _mode;
        private readonly BasicCpuAffinitiser _laneAffinitiser = new BasicCpuAffinitiser();

        public ClientCpuCoreAffinitiser(CpuAffinityAssignmentMode mode)
        {
            _mode = mode;
        }

        private bool ideCoresAreAssigned => _mode == CpuAffinityAssignmentMode.IdeOnly || _mode == CpuAffinityAssignmentMode.Mixed;

        private bool nCrunchCoresAreAssigned => _mode == CpuAffinityAssignmentMode.NCrunchOnly || _mode == CpuAffinityAssignmentMode.Mixed;

        public void MarkUIThread()
        {
            // The UI thread takes the IDE cores with the rest of the IDE process.
        }

        public void ApplyProcessorAffinityToAllThreads()
        {
            if (ideCoresAreAssigned)
                applyCores(Process.GetCurrentProcess(), ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToIde.Get());
        }

        public void AssignNCrunchAffinityToCurrentThread(int[] useCores)
        {
            _laneAffinitiser.AssignNCrunchAffinityToCurrentThread(useCores);
        }

        public void RestoreNormalAffinityToCurrentThread()
        {
            _laneAffinitiser.RestoreNormalAffinityToCurrentThread();
        }

        public void SetProcessCoreAffinity(Process process, AffinityTarget affinityTarget)
        {
            if (affinityTarget == AffinityTarget.Ide)
            {
                if (ideCoresAreAssigned)
                    applyCores(process, ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToIde.Get());
                return;
            }

            if (CpuCoreAllocator.CoresAllocatedToCurrentThread != null)
                _laneAffinitiser.SetProcessCoreAffinity(process, affinityTarget);
            else if (nCrunchCoresAreAssigned)
                applyCores(process, ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToNCrunch.Get());
        }

        /// <summary>
        /// A core set spanning processor groups cannot be applied to a process; while either set
        /// does, no process affinity is applied.
        /// </summary>
        public bool CoreAffinitySpanInvalid
        {
            get
            {
                var clientSettings = ServiceLocator.TryGet<ClientSettings>();
                return clientSettings != null && (spansProcessorGroups(clientSettings.CPUCoresAssignedToIde.Get()) || spansProcessorGroups(clientSettings.CPUCoresAssignedToNCrunch.Get()));
            }
        }

        private static bool spansProcessorGroups(CPUCoreAssignment assignment)
        {
            return assignment != null && assignment.GetRealCores().Select(c => c / CoresPerProcessorGroup).Distinct().Count() > 1;
        }

        private void applyCores(Process process, CPUCoreAssignment assignment)
        {
            var cores = assignment?.GetRealCores();
            if (cores == null || cores.Length == 0 || CoreAffinitySpanInvalid)
                return;

            CpuAffinityController.Instance.SetProcessCpuAffinity(process.Handle, (uint) process.Id, cores);
        }
    }
}
