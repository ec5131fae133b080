/*
 * Reports the host's CPU name, its logical and physical core counts, and its physical memory size.
 */
using System;

namespace nCrunch.Core.Grid
{
    public interface ISystemInfo
    {
        String CPU { get; }
        int LogicalCPUCores { get; }
        int PhysicalCPUCores { get; }
        UInt64 PhysicalMemory { get; }
    }
}
