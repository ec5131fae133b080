/*
 * After each primary or ordinary build completes, finds running processes whose names start with
 * VBCSCompiler and are not yet handled. It pins each one to the CPU cores assigned to nCrunch and
 * lowers its priority to below normal. Each process ID is handled at most once.
 */
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Settings;
using nCrunch.TestRuntime.DotNetCore;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace nCrunch.Client
{
    public class VBCSCompilerAffinitiser
    {
        private HashSet<int> _affinityAppliedToProcesses = new HashSet<int>();

        public VBCSCompilerAffinitiser()
        {
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(e => ensureVBCSCompilerHasCorrectProcessingAttributes());
            EventRouter.SubscribeTo<BuildCompletedEvent>(e => ensureVBCSCompilerHasCorrectProcessingAttributes());
        }

        private void ensureVBCSCompilerHasCorrectProcessingAttributes()
        {
            foreach (var process in Process.GetProcesses().Where(p => !_affinityAppliedToProcesses.Contains(p.Id) && p.ProcessName.StartsWith("VBCSCompiler")))
            {
                // A failure on one process is swallowed, so the remaining processes are still
                // handled.
                try
                {
                    ensureProcessAttributesAreCorrect(process);
                }
                catch
                {
                }
            }
        }

        private void ensureProcessAttributesAreCorrect(Process process)
        {
            if (process == null)
                return;

            // The ID is recorded before the settings are applied, so a process that throws below
            // is not tried again on later builds.
            _affinityAppliedToProcesses.Add(process.Id);

            // If we have a core designated for nCrunch, use it
            var cores = ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToNCrunch.Get().GetRealCores();
            // Mask built from the real cores in the nCrunch core setting.
            ProcessorAffinityMask targetAffinity = CpuAffinityController.Instance.BuildAffinityMask(cores);

            CpuAffinityController.Instance.SetProcessCpuAffinity(process.Handle, (uint)process.Id, targetAffinity);

            if (process.PriorityClass != ProcessPriorityClass.BelowNormal)
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
    }
}
