/*
 * Reloads a component member's content only when it has changed, returning a flag.
 */
namespace nCrunch.Client
{
    public interface IComponentMemberFileLoader
    {
        bool LoadMemberContentIfChanged(Core.ProjectItems.SnapshotComponentMember member);
    }
}
