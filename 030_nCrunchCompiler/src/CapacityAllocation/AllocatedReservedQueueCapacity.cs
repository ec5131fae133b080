/*
 * Holds capacity that is tied to specific reserved cores, and the thread count equals the number
 * of those cores. Release hands the cores back to the deallocator first, then returns that same
 * thread count to the background task processor.
 */
namespace nCrunch.Compiler.CapacityAllocation
{
    public class AllocatedReservedQueueCapacity : IReservedCapacity
    {
        private readonly IBackgroundTaskProcessor _processor;
        private readonly ICoreCapacityDeallocator _deallocator;

        public AllocatedReservedQueueCapacity(int[] reservedCores, IBackgroundTaskProcessor processor, ICoreCapacityDeallocator deallocator)
        {
            AvailableThreads = reservedCores.Length;
            ReservedCores = reservedCores;
            _processor = processor;
            _deallocator = deallocator;
        }

        public int AvailableThreads { get; }
        public int[] ReservedCores { get; }

        public void Release()
        {
            _deallocator.ReleaseCores(ReservedCores);
            _processor.ReleaseCapacity(AvailableThreads);
        }
    }
}
