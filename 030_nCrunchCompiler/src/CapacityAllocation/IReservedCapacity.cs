namespace nCrunch.Compiler.CapacityAllocation
{
    /// <summary>
    /// Threads (and, where allocated, specific cores) set aside for background work; Release
    /// hands them back.
    /// </summary>
    public interface IReservedCapacity
    {
        int AvailableThreads { get; }

        /// <summary>
        /// Null when no specific cores were reserved.
        /// </summary>
        int[] ReservedCores { get; }

        void Release();
    }
}
