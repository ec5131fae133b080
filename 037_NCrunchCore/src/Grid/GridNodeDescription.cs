using System;
using nCrunch.TestExecution;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// What a grid node tells a client about itself when it connects: its identity, its machine,
    /// its capabilities, how many tasks each of its lanes runs at once, and the filter (a test selector
    /// expression) of the tests it accepts, null for all.
    /// </summary>
    [Serializable]
    public class GridNodeDescription : ISystemInfo
    {
        public GridNodeDescription(GridNodeId id, CapabilitySet capabilities, int[] maxThreadsPerLane, string testFilter, ISystemInfo systemInfo)
        {
            Id = id;
            Capabilities = capabilities;
            MaxThreadsPerLane = maxThreadsPerLane;
            TestFilter = testFilter;
            CPU = systemInfo.CPU;
            LogicalCPUCores = systemInfo.LogicalCPUCores;
            PhysicalCPUCores = systemInfo.PhysicalCPUCores;
            PhysicalMemory = systemInfo.PhysicalMemory;
        }

        public GridNodeId Id { get; private set; }

        public CapabilitySet Capabilities { get; private set; }

        public int[] MaxThreadsPerLane { get; private set; }

        public string TestFilter { get; private set; }

        public string CPU { get; private set; }

        public int LogicalCPUCores { get; private set; }

        public int PhysicalCPUCores { get; private set; }

        public ulong PhysicalMemory { get; private set; }

        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
