/*
 * Detects the CPU name, logical and physical core counts, and total physical memory once, at
 * construction, and exposes them read-only. Under Mono it first tries a /proc reader. If that
 * reader returns false, or the runtime is not Mono, WMI is queried per processor and the counts
 * are summed, while memory comes from the Visual Basic ComputerInfo helper.
 */
#region

using System;
using Microsoft.VisualBasic.Devices;
using nCrunch.Common;
using nCrunch.Common.Logging;
using System.Management;

#endregion

namespace nCrunch.Core.Grid
{
    public partial class SystemInfo : ISystemInfo
    {
        public SystemInfo()
        {
            detectSystemRelatedFields();
        }

        private void detectSystemRelatedFields()
        {
            // Zeroing first matters because the WMI loop adds to these counts rather than
            // assigning them.
            LogicalCPUCores = 0;
            PhysicalCPUCores = 0;
            PhysicalMemory = 0;

            // WMI exists only on Windows; under Mono on Linux the figures come from /proc.
            if (Type.GetType("Mono.Runtime") != null && detectSystemRelatedFieldsFromProc())
                return;

            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name, NumberOfLogicalProcessors, NumberOfCores FROM Win32_Processor");

            // Each processor instance adds its counts, so two processors with 8 cores each give
            // 16; CPU keeps the last name seen.
            foreach (ManagementObject mo in searcher.Get())
            {
                CPU = (string) mo["Name"];
                LogicalCPUCores += (int) getNumberOfLogicalProcessors(mo);
                PhysicalCPUCores += (int) getNumberOfPhysicalProcessors(mo);
            }

            // Only the memory lookup is guarded; on failure it logs and PhysicalMemory stays 0.
            try
            {
                PhysicalMemory = new ComputerInfo().TotalPhysicalMemory;
            }
            catch (Exception ex)
            {
                Logger.LogLine("Failed to retrieve system information due to an exception.  It's possible WMIC.exe is not installed on this machine: " + ex);
            }
        }

        private uint getNumberOfLogicalProcessors(ManagementObject mo)
        {
            try
            {
                return (uint) mo["NumberOfLogicalProcessors"];
            }
            catch
            {
                // Used when reading or casting the property throws: the environment's logical
                // processor count.
                return (uint) EnvironmentHelper.LogicalProcessorCount;
            }
        }

        private uint getNumberOfPhysicalProcessors(ManagementObject mo)
        {
            try
            {
                return (uint) mo["NumberOfCores"];
            }
            catch
            {
                // Falls back to the logical processor count as well, the same value as the logical
                // fallback.
                return (uint) EnvironmentHelper.LogicalProcessorCount;
            }
        }

        public string CPU { get; private set; }
        public int LogicalCPUCores { get; private set; }
        public int PhysicalCPUCores { get; private set; }
        public ulong PhysicalMemory { get; private set; }
    }
}
