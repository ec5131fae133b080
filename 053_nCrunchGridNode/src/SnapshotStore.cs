/*
 * Declares SnapshotStore, whose single lookup returns null for every client address, together with
 * the grid node's contracts. The contracts cover activity tracking, a per-client snapshot and its
 * data requirements, snapshot alignment and storage, lane-based task processing, package usage
 * checks and a server node that pairs a client description with its snapshot. Only the interface
 * signatures tie these together. For example, the mapping produced by aligning a snapshot is the
 * input for aligning each of its components.
 */
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.TestExecution;

namespace nCrunch.GridNode
{
    public class SnapshotStore
    {
        /// <summary>
        /// The address is never read, so every input, including a null address, yields null.
        /// Callers must handle a null snapshot.
        /// </summary>
        public ISnapshot GetSnapshotForGridClient(GridAddress clientAddress)
        {
            return null;
        }
    }

    public interface INodeActivityTracker
    {
        /// <summary>
        /// TrackActivity returns a TrackedActivity handle, and the other two members take that same
        /// handle, so callers keep it for later progress updates and for stopping.
        /// </summary>
        TrackedActivity TrackActivity(string name, GridClientDescription applicableClient, bool isStackable);
        void StopTrackingActivity(TrackedActivity activity);
        void ActivityProgressNoteUpdated(TrackedActivity trackedActivity);
    }

    public interface INodeSnapshot
    {
        bool DataFromClientIsRequired { get; }
        void StopUsingSnapshot();
        void RebaseBuildErrorAndWarnings(SnapshotComponent component);
        bool CanAddComponent(SnapshotComponent component);
        /// <summary>
        /// Adding and removing both carry an int snapshotVersion, with the component itself on add
        /// and only its unique name on remove.
        /// </summary>
        void AddComponent(SnapshotComponent component, int snapshotVersion);
        void RemoveComponent(nCrunch.Common.ComponentUniqueName componentName, int snapshotVersion);
        void MemberDataReceived(MemberId memberId);
        void AssemblyDataReceived(nCrunch.Common.IO.FilePath originalAssemblyFilePath);
        void SnapshotMemberDataReceived(nCrunch.Common.IO.FilePath originalFilePathOnClient);
        void NugetFileDataReceived(nCrunch.Common.IO.FilePath originalFilePathOnClient);
        System.Collections.Generic.HashSet<nCrunch.Compiler.UserNugetPackageDependency> NugetPackagesInUse { get; }
        System.Collections.Generic.HashSet<MemberId> MembersRequiringData { get; }
        System.Collections.Generic.HashSet<nCrunch.Common.IO.FilePath> RebasedAssembliesRequiringDataByOriginalPath { get; }
        System.Collections.Generic.HashSet<nCrunch.Common.IO.FilePath> SnapshotMembersRequiringDataByOriginalPath { get; }
        System.Collections.Generic.HashSet<nCrunch.Compiler.UserNugetPackageDependency> PackageDependenciesRequiringData { get; }
        System.Collections.Generic.HashSet<nCrunch.Common.IO.FilePath> PackageDependencyFilesRequiringData { get; }
        ISnapshot Snapshot { get; }
        nCrunch.Core.ProjectItems.SnapshotComponentMember GetComponentMemberInSnapshot(MemberId memberId);
        nCrunch.Common.IO.FilePath GetRebasedReferencedAssemblyFilePath(nCrunch.Common.IO.FilePath originalFilePath);
        nCrunch.Common.IO.FilePath GetRebasedSnapshotMemberFilePath(nCrunch.Common.IO.FilePath originalFilePath);
        void AdjustStoredSnapshotDataSize(System.Collections.Generic.Dictionary<nCrunch.Common.IO.FilePath, long> newFileDataSizesByPathOnClient);
        void PackageFilesIdentified(System.Collections.Generic.List<nCrunch.Core.Grid.Messages.NugetPackageWithFiles> packageFiles);
    }

    public interface INodeSnapshotManager
    {
        /// <summary>
        /// The SnapshotRebaseMappingInfo returned here is the type that AlignComponentWithNode and
        /// CanAlignComponentWithSnapshotBase take, so a snapshot-level alignment comes before
        /// component-level work that uses its mapping.
        /// </summary>
        SnapshotRebaseMappingInfo AlignSnapshotWithNode(
            ISnapshot snapshot,
            GridClientDescription clientDescription,
            nCrunch.Common.IO.DirectoryPath[] nugetPackageDirectoriesOnClient,
            System.Collections.Generic.HashSet<MemberId> membersRequiringData);
        
        void AlignComponentWithNode(
            SnapshotComponent component, 
            SnapshotRebaseMappingInfo mappingInfo, 
            ISnapshot snapshot,
            GridClientDescription clientDescription,
            nCrunch.Common.IO.DirectoryPath[] nugetPackageDirectoriesOnClient,
            System.Collections.Generic.HashSet<MemberId> membersRequiringData);
        
        bool CanAlignComponentWithSnapshotBase(SnapshotComponent component, SnapshotRebaseMappingInfo mappingInfo);
    }

    public interface INodeSnapshotStore
    {
        void StoreSnapshot(StorableSnapshot snapshot);
        /// <summary>
        /// The parameter named clientAddress is typed GridClientDescription, unlike SnapshotStore's
        /// lookup, which takes a GridAddress.
        /// </summary>
        StorableSnapshot TryRetrieveExistingSnapshot(System.Collections.Generic.IList<FileInSnapshot> filesInSnapshot, GridClientDescription clientAddress);

        bool TryToScavengeFile(
            nCrunch.Common.IO.FilePath filePath,
            nCrunch.Common.Hash hash);

        StorableSnapshot AllocateStoredSnapshot();
        void EnsureSnapshotDataLimitIsEnforced();
    }

    /// <summary>
    /// Work is partitioned into lanes identified by int laneId. The Guid passed to ProcessTask as
    /// taskId is the same type KillTask takes to stop that task.
    /// </summary>
    public interface INodeTaskProcessor : nCrunch.Compiler.CapacityAllocation.IBackgroundTaskProcessor
    {
        void ProcessTask(nCrunch.Core.Processing.TaskLogic task, int laneId, System.Guid taskId, GridClientDescription clientDescription, nCrunch.Common.PerformanceTracking.PerfTracker perfTracker, nCrunch.Common.Logging.LogVerbosity clientLogVerbosity);

        int AvailableThreads { get; set; }

        int TotalWorkers { get; }

        int ActiveLaneCount { get; }

        int GetAvailableThreadsForLane(int laneId);

        /// <summary>
        /// Returns lane ids as an enumerable ordered by capacity in reverse, so callers can walk
        /// lanes in that order without sorting themselves.
        /// </summary>
        System.Collections.Generic.IEnumerable<int> GetLaneIdsInReverseCapacityOrder();
        
        nCrunch.Core.Processing.ResourceUsageStamp GetResourcesInUse();

        void KillTask(System.Guid taskId);

        /// <summary>
        /// Returns in-progress tasks for every client except the one given.
        /// </summary>
        Core.Grid.Messages.NodeTaskInProgress[] GetTasksInProgressExcludingClient(GridClientDescription clientToExclude);
    }

    public interface INugetPackageUsageTracker
    {
        bool CheckPackageIsInUse(
            nCrunch.Compiler.UserNugetPackageDependency package);
    }

    public interface IServerNode
    {
        GridClientDescription ClientDescription { get; }
        /// <summary>
        /// Exposes the client description alongside the INodeSnapshot, so code holding a server
        /// node reaches both through one reference.
        /// </summary>
        INodeSnapshot NodeSnapshot { get; }
    }
}
