/*
 * Declares a contract for reloading a snapshot component member's content when it changed.
 */
using nCrunch.Core.ProjectItems;

namespace nCrunch.Core.ComponentLoader
{
    public interface IComponentMemberFileLoader
    {
        bool LoadMemberContentIfChanged(SnapshotComponentMember member);
    }
}
