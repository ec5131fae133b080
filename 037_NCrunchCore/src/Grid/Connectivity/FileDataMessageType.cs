/*
 * Classifies file data messages as component or snapshot members, assemblies, NuGet files or
 * updated snapshot members.
 */
namespace nCrunch.Core.Grid.Connectivity
{
    public enum FileDataMessageType
    {
        ComponentMember,
        SnapshotMember,
        Assembly,
        NugetFile,
        UpdatedSnapshotMember
    }
}
