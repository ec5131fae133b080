/*
 * Builds a two-level table for inspecting snapshot storage: one row per storage root, and under it
 * one child row per snapshot in that root. Root rows show the directory name with its data limit
 * in MB, and a size summed from their snapshots. Snapshot rows carry the computer, solution, id,
 * in-use status and last-use time. Rows are serializable, and each row starts with an empty child
 * list.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    [Serializable]
    public class RdiInspectableStorageDetails
    {
        public static List<RdiInspectableStorageDetails> CreateStorageDetails(RdiSplitStorageRoot splitStorageRoot)
        {
            var storageInfo = new List<RdiInspectableStorageDetails>();

            // A null split root yields an empty list rather than an exception.
            if (splitStorageRoot != null)
            {
                foreach (var rootStorage in splitStorageRoot.Storage)
                {
                    var rootRow = new RdiInspectableStorageDetails
                    {
                        Path = rootStorage.RootPath,
                        Name = rootStorage.RootPath.GetName() + " (Data limit = " + (rootStorage.StorageState.StorageLimitInBytes/1048576).ToString("N0") + "MB)"
                    };
                    storageInfo.Add(rootRow);

                    long totalRootSize = 0L;

                    foreach (var snapshot in rootStorage.GetSnapshots())
                    {
                        var snapshotRow = new RdiInspectableStorageDetails
                        {
                            Path = snapshot.StoragePath,
                            Name = snapshot.ComputerName + "/" + snapshot.ClientSolutionFilePath.GetExtensionlessFileName(),
                            SizeInMB = snapshot.SizeInBytes / 1048576
                        };

                        // Status is Yes if the snapshot is marked in use. It is Unknown when the
                        // snapshot is not in use but this process does not own the root's lock. It
                        // is No only when this process owns the lock.
                        if (snapshot.IsInUse)
                            snapshotRow.IsInUse = RdiStorageInspectionRowInUseStatus.Yes;
                        else if (!rootStorage.LockIsOwnedByThisProcess)
                            snapshotRow.IsInUse = RdiStorageInspectionRowInUseStatus.Unknown;
                        else
                            snapshotRow.IsInUse = RdiStorageInspectionRowInUseStatus.No;

                        // A snapshot in use shows the current local time; otherwise its stored UTC
                        // last-use time is converted to local time.
                        snapshotRow.LastUpdated = snapshot.IsInUse ? DateTime.Now : snapshot.LastUsedUtc.ToLocalTime();

                        snapshotRow.ComputerName = snapshot.ComputerName;
                        snapshotRow.ClientSolutionPath = snapshot.ClientSolutionFilePath;
                        snapshotRow.SolutionId = snapshot.ClientPersistentSnapshotId.ToString();

                        rootRow.ChildRows.Add(snapshotRow);

                        // The total is kept in bytes and divided only once at the end. So two
                        // 1.5MB snapshots show 1MB each, but their root shows 3MB.
                        totalRootSize += snapshot.SizeInBytes;
                    }

                    rootRow.SizeInMB = totalRootSize / 1048576;
                }
            }

            return storageInfo;
        }

        public RdiInspectableStorageDetails()
        {
            ChildRows = new List<RdiInspectableStorageDetails>();
        }

        public string Name { get; set; }
        public long SizeInMB { get; set; }
        public RdiStorageInspectionRowInUseStatus IsInUse { get; set; }
        public DateTime? LastUpdated { get; set; }
        public DirectoryPath Path { get; set; }

        public string ComputerName { get; set; }

        public FilePath ClientSolutionPath { get; set; }

        public string SolutionId { get; set; }

        public List<RdiInspectableStorageDetails> ChildRows { get; set; }
    }
}
