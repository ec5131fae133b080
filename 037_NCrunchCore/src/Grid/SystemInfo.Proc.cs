/*
 * Fills SystemInfo's CPU name, logical and physical core counts and physical memory from the Linux
 * /proc text files.
 */
using System.IO;
using System.Linq;

namespace nCrunch.Core.Grid
{
    public partial class SystemInfo
    {
        /// <summary>
        /// Reads the processor and memory figures Linux publishes in /proc; false where there is
        /// no /proc/cpuinfo. Physical cores are the distinct (physical id, core id) pairs.
        /// </summary>
        private bool detectSystemRelatedFieldsFromProc()
        {
            if (!File.Exists("/proc/cpuinfo"))
                return false;

            // Blank lines split cpuinfo into one block per processor. Each line is split at its
            // first colon only, so values holding colons stay whole. Blocks without a "processor"
            // key are dropped.
            var processors = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n').Select(line => line.Split(new[] { ':' }, 2)).Where(pair => pair.Length == 2).ToLookup(pair => pair[0].Trim(), pair => pair[1].Trim()))
                .Where(fields => fields.Contains("processor")).ToList();

            // The last block naming a model wins. A block without one yields null from its empty
            // lookup group and is skipped.
            CPU = processors.Select(fields => fields["model name"].FirstOrDefault()).LastOrDefault(name => name != null);
            LogicalCPUCores = processors.Count;
            // Example: four blocks with pairs 0/0, 0/1, 0/0, 0/1 give 4 logical and 2 physical
            // cores.
            var physicalCores = processors.Select(fields => fields["physical id"].FirstOrDefault() + "/" + fields["core id"].FirstOrDefault()).Distinct().Count();
            // Without any core id every pair reads "/", so the logical count is used instead.
            PhysicalCPUCores = processors.Any(fields => fields.Contains("core id")) ? physicalCores : LogicalCPUCores;

            var memTotal = File.Exists("/proc/meminfo") ? File.ReadAllLines("/proc/meminfo").FirstOrDefault(line => line.StartsWith("MemTotal:")) : null;
            ulong kilobytes;
            // MemTotal is in kB, so "MemTotal: 2048 kB" gives 2097152 bytes. If parsing fails,
            // PhysicalMemory is left unchanged.
            if (memTotal != null && ulong.TryParse(memTotal.Substring("MemTotal:".Length).Trim().Split(' ')[0], out kilobytes))
                PhysicalMemory = kilobytes * 1024;

            return true;
        }
    }
}
