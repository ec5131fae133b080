/*
 * Operations that hand node cleanup or service restart to a separate recycler process.
 */
namespace nCrunch.GridNode.Recycler
{
    public interface IGridNodeServiceRecycler
    {
        void RecycleService();
        void CleanUpGridNode();
    }
}
