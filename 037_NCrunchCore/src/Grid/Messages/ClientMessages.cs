/*
 * Defines the messages a grid client sends to a node, besides the file data messages. Each is a
 * serializable class with no behaviour, whose constructor sets properties that cannot be changed
 * from outside. NetworkServer publishes any received ClientMessage inside a
 * NetworkServerMessageReceivedEvent. The messages about snapshot contents each name the snapshot
 * version they belong to. Several request and reply types carry a Guid so that separate messages
 * can be matched.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.TestExecution;

namespace nCrunch.Core.Grid.Messages
{
    /// <summary>
    /// The client's snapshot, sent when a node is connected; the node aligns its own copy with it.
    /// </summary>
    [Serializable]
    public class ClientSnapshotMessage : ClientMessage
    {
        /// <summary>
        /// Unlike the messages below, which each describe one change, this carries the whole
        /// snapshot, plus a persistent Guid, the user name and the client's NuGet package
        /// directories.
        /// </summary>
        public ClientSnapshotMessage(Snapshot snapshot, NodeUsageIdentifier usageIdentifier, Guid snapshotPersistentId, DirectoryPath[] nugetPackageDirectoriesOnClient, string userName)
        {
            Snapshot = snapshot;
            UsageIdentifier = usageIdentifier;
            SnapshotPersistentId = snapshotPersistentId;
            NugetPackageDirectoriesOnClient = nugetPackageDirectoriesOnClient;
            UserName = userName;
        }

        public Snapshot Snapshot { get; private set; }
        public NodeUsageIdentifier UsageIdentifier { get; private set; }
        public Guid SnapshotPersistentId { get; private set; }
        public DirectoryPath[] NugetPackageDirectoriesOnClient { get; private set; }
        public string UserName { get; private set; }
    }

    [Serializable]
    public class ClientComponentAddedMessage : ClientMessage
    {
        /// <summary>
        /// Sends the whole component, where ClientComponentRemovedMessage needs only its unique
        /// name.
        /// </summary>
        public ClientComponentAddedMessage(SnapshotComponent component, int snapshotVersion)
        {
            Component = component;
            SnapshotVersion = snapshotVersion;
        }

        public SnapshotComponent Component { get; private set; }
        public int SnapshotVersion { get; private set; }
    }

    [Serializable]
    public class ClientComponentRemovedMessage : ClientMessage
    {
        /// <summary>
        /// Identifies the component by ComponentUniqueName alone; no component data travels.
        /// </summary>
        public ClientComponentRemovedMessage(ComponentUniqueName componentUniqueName, int snapshotVersion)
        {
            ComponentUniqueName = componentUniqueName;
            SnapshotVersion = snapshotVersion;
        }

        public ComponentUniqueName ComponentUniqueName { get; private set; }
        public int SnapshotVersion { get; private set; }
    }

    [Serializable]
    public class ClientSnapshotMemberDataRemovedMessage : ClientMessage
    {
        /// <summary>
        /// Names the file by its path on the client, as ClientSnapshotMemberDataMessage does, but
        /// carries no bytes.
        /// </summary>
        public ClientSnapshotMemberDataRemovedMessage(FilePath originalFilePathOnClient, int snapshotVersion)
        {
            OriginalFilePathOnClient = originalFilePathOnClient;
            SnapshotVersion = snapshotVersion;
        }

        public FilePath OriginalFilePathOnClient { get; private set; }
        public int SnapshotVersion { get; private set; }
    }

    [Serializable]
    public class ClientAssemblyNoDataMessage : ClientMessage
    {
        /// <summary>
        /// The counterpart of ClientAssemblyDataMessage that holds only the path and version, so no
        /// data stream follows it.
        /// </summary>
        public ClientAssemblyNoDataMessage(FilePath originalFilePathOnClient, int snapshotVersion)
        {
            OriginalFilePathOnClient = originalFilePathOnClient;
            SnapshotVersion = snapshotVersion;
        }

        public FilePath OriginalFilePathOnClient { get; private set; }
        public int SnapshotVersion { get; private set; }
    }

    /// <summary>
    /// Tells the node that a member it asked for is unchanged at this version, so no data follows.
    /// </summary>
    [Serializable]
    public class ClientComponentMemberNoDataMessage : ClientMessage
    {
        /// <summary>
        /// Uses the same MemberId and MemberVersion pair that ClientComponentMemberDataMessage
        /// writes as its specialised data.
        /// </summary>
        public ClientComponentMemberNoDataMessage(MemberId memberId, int memberVersion, int snapshotVersion)
        {
            MemberId = memberId;
            MemberVersion = memberVersion;
            SnapshotVersion = snapshotVersion;
        }

        public MemberId MemberId { get; private set; }
        public int MemberVersion { get; private set; }
        public int SnapshotVersion { get; private set; }
    }

    /// <summary>
    /// The answer to a node's work request when the client has no task for it; the node may be
    /// told its snapshot is out of date.
    /// </summary>
    [Serializable]
    public class ClientNoWorkResponseMessage : ClientMessage
    {
        /// <summary>
        /// Holds a flag and a SyncId but no instructions; ClientWorkResponseMessage is the reply
        /// that carries tasks.
        /// </summary>
        public ClientNoWorkResponseMessage(bool isRequestingSnapshotOutOfDate, long syncId)
        {
            IsRequestingSnapshotOutOfDate = isRequestingSnapshotOutOfDate;
            SyncId = syncId;
        }

        public bool IsRequestingSnapshotOutOfDate { get; private set; }
        public long SyncId { get; private set; }
    }

    /// <summary>
    /// Tasks for the node to run, with the environment variables and the client's clock.
    /// </summary>
    [Serializable]
    public class ClientWorkResponseMessage : ClientMessage
    {
        /// <summary>
        /// Build, analysis and test instructions travel in separate arrays of their own types. They
        /// share one message with the environment variables and the client's UTC time.
        /// </summary>
        public ClientWorkResponseMessage(NodeBuildInstruction[] buildInstructions, NodeTaskInstruction[] analysisInstructions, NodeRunTestsInstruction[] testInstructions, CustomVariable[] customEnvironmentVariables, DateTime clientUtcTime)
        {
            BuildInstructions = buildInstructions;
            AnalysisInstructions = analysisInstructions;
            TestInstructions = testInstructions;
            CustomEnvironmentVariables = customEnvironmentVariables;
            ClientUtcTime = clientUtcTime;
        }

        public NodeBuildInstruction[] BuildInstructions { get; private set; }
        public NodeTaskInstruction[] AnalysisInstructions { get; private set; }
        public NodeRunTestsInstruction[] TestInstructions { get; private set; }
        public CustomVariable[] CustomEnvironmentVariables { get; private set; }
        public DateTime ClientUtcTime { get; private set; }
    }

    /// <summary>
    /// A multi-threaded task the node asked for is reserved for the given lane until it fits.
    /// </summary>
    [Serializable]
    public class ClientPlannedTaskAssignedMessage : ClientMessage
    {
        /// <summary>
        /// ThreadCount is unsigned, so a negative count cannot be expressed.
        /// ClientPlannedTaskReassignedMessage likewise names its task by a Guid TaskId.
        /// </summary>
        public ClientPlannedTaskAssignedMessage(Guid taskId, int laneId, uint threadCount)
        {
            TaskId = taskId;
            LaneId = laneId;
            ThreadCount = threadCount;
        }

        public Guid TaskId { get; private set; }
        public int LaneId { get; private set; }
        public uint ThreadCount { get; private set; }
    }

    [Serializable]
    public class ClientPlannedTaskReassignedMessage : ClientMessage
    {
        /// <summary>
        /// Carries a new lane for the task but no thread count.
        /// </summary>
        public ClientPlannedTaskReassignedMessage(Guid taskId, int laneId)
        {
            TaskId = taskId;
            LaneId = laneId;
        }

        public Guid TaskId { get; private set; }
        public int LaneId { get; private set; }
    }

    /// <summary>
    /// Has no fields: the type alone is the message. Handlers registered through
    /// NetworkServer.AddSpecialMessageHandler take no arguments, so a payload-free type like this
    /// loses nothing when handled that way.
    /// </summary>
    [Serializable]
    public class ClientProcessingQueueUpdatedMessage : ClientMessage
    {
    }

    /// <summary>
    /// Also payload-free; only its type carries meaning.
    /// </summary>
    [Serializable]
    public class ClientNodeRestartRequestMessage : ClientMessage
    {
    }

    [Serializable]
    public class ClientRequestCancelledMessage : ClientMessage
    {
        /// <summary>
        /// The Guid naming the request is all this message holds.
        /// </summary>
        public ClientRequestCancelledMessage(Guid requestId)
        {
            RequestId = requestId;
        }

        public Guid RequestId { get; private set; }
    }

    /// <summary>
    /// The files of the NuGet packages the node asked for, as found in the client's caches.
    /// </summary>
    [Serializable]
    public class ClientNugetPackageFilesMessage : ClientMessage
    {
        /// <summary>
        /// Each entry pairs one package dependency with the list of its file paths.
        /// </summary>
        public ClientNugetPackageFilesMessage(List<NugetPackageWithFiles> packages)
        {
            Packages = packages;
        }

        public List<NugetPackageWithFiles> Packages { get; private set; }
    }

    [Serializable]
    public class NugetPackageWithFiles
    {
        public NugetPackageWithFiles(UserNugetPackageDependency package, List<FilePath> files)
        {
            Package = package;
            Files = files;
        }

        public UserNugetPackageDependency Package { get; private set; }
        public List<FilePath> Files { get; private set; }
    }

    [Serializable]
    public class ClientRdiTestDataRequestMessage : ClientMessage
    {
        /// <summary>
        /// Wraps an RdiTestDataRequest without adding any field of its own.
        /// </summary>
        public ClientRdiTestDataRequestMessage(RdiTestDataRequest request)
        {
            Request = request;
        }

        public RdiTestDataRequest Request { get; private set; }
    }

    [Serializable]
    public class ClientRdiScopeTablesRequestedMessage : ClientMessage
    {
        /// <summary>
        /// Unlike ClientRdiTestDataRequestMessage, this carries a CorrelationId beside the request.
        /// ClientRdiStructuresProvidedMessage carries the same kind of Guid, so messages can be
        /// paired by it.
        /// </summary>
        public ClientRdiScopeTablesRequestedMessage(RdiReadScopeTablesRequest request, Guid correlationId)
        {
            Request = request;
            CorrelationId = correlationId;
        }

        public RdiReadScopeTablesRequest Request { get; private set; }
        public Guid CorrelationId { get; private set; }
    }

    /// <summary>
    /// The component structures the node asked for; those the client no longer has are listed as
    /// unsatisfied.
    /// </summary>
    [Serializable]
    public class ClientRdiStructuresProvidedMessage : ClientMessage
    {
        /// <summary>
        /// Lists both the structures supplied and the ids of those not supplied, so one message can
        /// hold a partial answer.
        /// </summary>
        public ClientRdiStructuresProvidedMessage(Guid correlationId, RdiComponentStructure[] structures, RdiComponentStructureId[] unsatisfiedStructureIds)
        {
            CorrelationId = correlationId;
            Structures = structures;
            UnsatisfiedStructureIds = unsatisfiedStructureIds;
        }

        public Guid CorrelationId { get; private set; }
        public RdiComponentStructure[] Structures { get; private set; }
        public RdiComponentStructureId[] UnsatisfiedStructureIds { get; private set; }
    }

    /// <summary>
    /// The RDI storage of tests the client ran on this node, which the node may clean up.
    /// </summary>
    [Serializable]
    public class ClientRdiSnapshotStorageCleanupRequestedMessage : ClientMessage
    {
        /// <summary>
        /// Takes several storage ids in one message, where
        /// ClientRdiTestStorageCleanupRequestedMessage takes a single test storage id.
        /// </summary>
        public ClientRdiSnapshotStorageCleanupRequestedMessage(string[] storageIdsToClean)
        {
            StorageIdsToClean = storageIdsToClean;
        }

        public string[] StorageIdsToClean { get; private set; }
    }

    [Serializable]
    public class ClientRdiTestStorageCleanupRequestedMessage : ClientMessage
    {
        /// <summary>
        /// One test's storage id, passed as a plain string.
        /// </summary>
        public ClientRdiTestStorageCleanupRequestedMessage(string testStorageId)
        {
            TestStorageId = testStorageId;
        }

        public string TestStorageId { get; private set; }
    }

    /// <summary>
    /// No fields; the type is the whole request.
    /// </summary>
    [Serializable]
    public class ClientRdiStorageInspectionRefreshRequestedMessage : ClientMessage
    {
    }

    [Serializable]
    public class ClientRdiStorageDeleteRequestedMessage : ClientMessage
    {
        /// <summary>
        /// Names the storage by a DirectoryPath rather than by a string id, as the cleanup messages
        /// do.
        /// </summary>
        public ClientRdiStorageDeleteRequestedMessage(DirectoryPath storagePath)
        {
            StoragePath = storagePath;
        }

        public DirectoryPath StoragePath { get; private set; }
    }
}
