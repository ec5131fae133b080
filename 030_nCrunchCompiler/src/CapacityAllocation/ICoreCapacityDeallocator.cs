/*
 * Hands specific reserved cores, given by their numbers, back for reuse.
 */
namespace nCrunch.Compiler.CapacityAllocation
{
    public interface ICoreCapacityDeallocator
    {
        void ReleaseCores(int[] cores);
    }
}
