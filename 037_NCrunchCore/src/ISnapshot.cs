/*
 * Describes a snapshot of a solution: its components and members, name, solution file path, cache
 * storage directory and a settable version number. Members are cleared and added in batches, and
 * components are added and removed one at a time. Lookups find a component by project file path
 * and target framework, flatten its upward dependencies, or return members by id.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Core
{
    public interface ISnapshot
    {
        IList<SnapshotComponent> SnapshotComponents { get; }
        IList<SnapshotMember> Members { get; }
        void ClearMembers();
        void AddMembers(IList<SnapshotMember> members);
        string Name { get; set; }
        FilePath SolutionFilePath { get; set; }
        DirectoryPath CacheStorageDirectoryPath { get; }
        int Version { get; set; }
        void AddSnapshotComponent(SnapshotComponent component);
        void RemoveSnapshotComponent(SnapshotComponent component);
        IList<SnapshotComponent> GetFlattenedUpwardsDependencies(SnapshotComponent component);
        SnapshotComponent GetSnapshotComponent(FilePath projectFilePath, string targetFramework);
        IList<SnapshotComponentMember> GetMembersForMemberIds(HashSet<MemberId> memberIds);
    }
}
