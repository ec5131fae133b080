/*
 * Holds a thread count reserved from the background task processor with no specific cores, so
 * ReservedCores stays null. Release returns that same count to the processor.
 */
namespace nCrunch.Compiler.CapacityAllocation
{
    public class ReservedQueueCapacity : IReservedCapacity
    {
        private readonly IBackgroundTaskProcessor _processor;

        public ReservedQueueCapacity(int availableThreads, IBackgroundTaskProcessor processor)
        {
            AvailableThreads = availableThreads;
            _processor = processor;
            ReservedCores = null;
        }

        public int AvailableThreads { get; }
        public int[] ReservedCores { get; }

        public void Release()
        {
            _processor.ReleaseCapacity(AvailableThreads);
        }
    }
}
