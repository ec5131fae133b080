/*
 * Builds a two-level tree of rows describing RDI storage, with one root row per storage root and
 * one child row per snapshot under it. A root's size is the total of its snapshots, and its name
 * shows the storage limit. A null split storage root produces an empty list. The in-use status
 * depends on whether this process owns the root's lock.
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
            var list = new List<RdiInspectableStorageDetails>();

            if (splitStorageRoot != null)
            {
                foreach (var rootStorage in splitStorageRoot.Storage)
                {
                    // The limit is divided down to whole megabytes and formatted with N0 in the
                    // current culture. For example, 5,368,709,120 bytes shows as "5,120MB" in an
                    // English culture.
                    var root = new RdiInspectableStorageDetails
                    {
                        Path = rootStorage.RootPath,
                        Name = rootStorage.RootPath.GetName() + " (Data limit = " + (rootStorage.StorageState.StorageLimitInBytes / (1024 * 1024)).ToString("N0") + "MB)"
                    };

                    list.Add(root);

                    long totalSizeInBytes = 0;

                    foreach (var snapshot in rootStorage.GetSnapshots())
                    {
                        var childRow = new RdiInspectableStorageDetails
                        {
                            Path = snapshot.StoragePath,
                            Name = snapshot.ComputerName + "/" + snapshot.ClientSolutionFilePath.GetExtensionlessFileName(),
                            SizeInMB = snapshot.SizeInBytes / (1024 * 1024),
                        };

                        // A snapshot that is not in use is reported as No only when this process
                        // owns the root's lock. Without that lock the row is Unknown.
                        if (snapshot.IsInUse)
                        {
                            childRow.IsInUse = RdiStorageInspectionRowInUseStatus.Yes;
                        }
                        else if (!rootStorage.LockIsOwnedByThisProcess)
                        {
                            childRow.IsInUse = RdiStorageInspectionRowInUseStatus.Unknown;
                        }
                        else
                        {
                            childRow.IsInUse = RdiStorageInspectionRowInUseStatus.No;
                        }

                        // In-use snapshots show the current local time. The others convert their
                        // stored UTC last-use time to local time.
                        childRow.LastUpdated = snapshot.IsInUse ? DateTime.Now : snapshot.LastUsedUtc.ToLocalTime();
                        childRow.ComputerName = snapshot.ComputerName;
                        childRow.ClientSolutionPath = snapshot.ClientSolutionFilePath;
                        childRow.SolutionId = snapshot.ClientPersistentSnapshotId.ToString();

                        root.ChildRows.Add(childRow);

                        totalSizeInBytes += snapshot.SizeInBytes;
                    }

                    // Bytes are summed before a single division, so rounding does not accumulate.
                    // Two 1.5 MB snapshots each show 1 MB, but the root shows 3 MB.
                    root.SizeInMB = totalSizeInBytes / (1024 * 1024);
                }
            }

            return list;
        }

        /// <summary>
        /// The list is created here so CreateStorageDetails can add children at once, and snapshot
        /// rows keep an empty list.
        /// </summary>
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
