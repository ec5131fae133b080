/*
 * Messages a grid node sends to a client. They cover its description, work requests, finished task
 * results, status and activity reports, snapshot data and package requests, news of other clients'
 * tasks, errors, and answers to runtime data inspection queries. Each class only stores its
 * constructor arguments in private-setter properties and has no logic. GridMessage builds its
 * serialization contract by reflection over every concrete GridMessage type in the assembly. So
 * adding, removing or renaming a message here changes that ordered type list without any
 * registration step.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Processing;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.TestExecution;

namespace nCrunch.Core.Grid.Messages
{
    [Serializable]
    public class NodeDescriptionMessage : NodeMessage
    {
        public NodeDescriptionMessage(GridNodeDescription description)
        {
            Description = description;
        }

        public GridNodeDescription Description { get; private set; }
    }

    /// <summary>
    /// A node lane asks for work, saying what it is running, which snapshot version it holds and
    /// how many threads it has free; a planned task may be named.
    /// </summary>
    [Serializable]
    public class NodeWorkRequestMessage : NodeMessage
    {
        /// <summary>
        /// All six values are stored unchanged. PlannedTaskId is a non-nullable Guid, so a request
        /// naming no planned task still carries some Guid value.
        /// </summary>
        public NodeWorkRequestMessage(ResourceUsageStamp resourcesInUseByNode, int currentSnapshotVersionOnNode, int laneId, int numberOfThreadsAvailable, long syncId, Guid plannedTaskId)
        {
            ResourcesInUseByNode = resourcesInUseByNode;
            CurrentSnapshotVersionOnNode = currentSnapshotVersionOnNode;
            LaneId = laneId;
            NumberOfThreadsAvailable = numberOfThreadsAvailable;
            SyncId = syncId;
            PlannedTaskId = plannedTaskId;
        }

        public ResourceUsageStamp ResourcesInUseByNode { get; private set; }
        public int CurrentSnapshotVersionOnNode { get; private set; }
        public int LaneId { get; private set; }
        public int NumberOfThreadsAvailable { get; private set; }
        public long SyncId { get; private set; }
        public Guid PlannedTaskId { get; private set; }
    }

    /// <summary>
    /// A task has finished on the node; the derived messages carry what the task produced.
    /// </summary>
    [Serializable]
    public class NodeWorkCompletedMessage : NodeMessage
    {
        /// <summary>
        /// The common base of the three completion kinds below. Nothing here ties WasSuccessful to
        /// whether a derived payload is null.
        /// </summary>
        public NodeWorkCompletedMessage(Guid taskId, bool wasSuccessful, string loggedText, TimeSpan processingTime, PerfTracker perfData)
        {
            TaskId = taskId;
            WasSuccessful = wasSuccessful;
            LoggedText = loggedText;
            ProcessingTime = processingTime;
            PerfData = perfData;
        }

        public Guid TaskId { get; private set; }
        public bool WasSuccessful { get; private set; }
        public string LoggedText { get; private set; }
        public TimeSpan ProcessingTime { get; private set; }
        public PerfTracker PerfData { get; private set; }
    }

    /// <summary>
    /// Adds only the build's output to the common completion fields.
    /// </summary>
    [Serializable]
    public class NodeBuildCompletedMessage : NodeWorkCompletedMessage
    {
        public NodeBuildCompletedMessage(Guid taskId, bool wasSuccessful, string loggedText, TimeSpan processingTime, PerfTracker perfData, BuildOutput buildOutput)
            : base(taskId, wasSuccessful, loggedText, processingTime, perfData)
        {
            BuildOutput = buildOutput;
        }

        public BuildOutput BuildOutput { get; private set; }
    }

    /// <summary>
    /// Adds only the analysis output to the common completion fields.
    /// </summary>
    [Serializable]
    public class NodeAnalysisCompletedMessage : NodeWorkCompletedMessage
    {
        public NodeAnalysisCompletedMessage(Guid taskId, bool wasSuccessful, string loggedText, TimeSpan processingTime, PerfTracker perfData, AnalysisOutput analysisOutput)
            : base(taskId, wasSuccessful, loggedText, processingTime, perfData)
        {
            AnalysisOutput = analysisOutput;
        }

        public AnalysisOutput AnalysisOutput { get; private set; }
    }

    /// <summary>
    /// Test results, with the workspace the tests ran in and the member versions they were built
    /// from, so the client can map them back to its own files.
    /// </summary>
    [Serializable]
    [nCrunch.Common.Serialization.RequiresTypeForSerialization(typeof(Dictionary<MemberId, int>))]
    public class NodeTestRunCompletedMessage : NodeWorkCompletedMessage
    {
        /// <summary>
        /// The property is typed as an interface. The attribute on this class names
        /// Dictionary&lt;MemberId, int&gt; to the serializer as a type it must be able to handle.
        /// </summary>
        public NodeTestRunCompletedMessage(Guid taskId, bool wasSuccessful, string loggedText, TimeSpan processingTime, PerfTracker perfData, int snapshotVersion, TestTaskOutput testOutput, DirectoryPath workspaceBasePath, IDictionary<MemberId, int> compiledFileVersionsById)
            : base(taskId, wasSuccessful, loggedText, processingTime, perfData)
        {
            SnapshotVersion = snapshotVersion;
            TestOutput = testOutput;
            WorkspaceBasePath = workspaceBasePath;
            CompiledFileVersionsById = compiledFileVersionsById;
        }

        public int SnapshotVersion { get; private set; }
        public TestTaskOutput TestOutput { get; private set; }
        public DirectoryPath WorkspaceBasePath { get; private set; }
        public IDictionary<MemberId, int> CompiledFileVersionsById { get; private set; }
    }

    [Serializable]
    public class NodeStatusUpdatedMessage : NodeMessage
    {
        public NodeStatusUpdatedMessage(string status)
        {
            Status = status;
        }

        public string Status { get; private set; }
    }

    [Serializable]
    public class NodeActivityUpdatedMessage : NodeMessage
    {
        /// <summary>
        /// ActivityId is the only field NodeActivityCompletedMessage carries, so it is what ties a
        /// completion to the updates sent before it.
        /// </summary>
        public NodeActivityUpdatedMessage(int activityId, string activityName, string progressNote, GridClientDescription applicableClient, bool isBackgroundActivity)
        {
            ActivityId = activityId;
            ActivityName = activityName;
            ProgressNote = progressNote;
            ApplicableClient = applicableClient;
            IsBackgroundActivity = isBackgroundActivity;
        }

        public int ActivityId { get; private set; }
        public string ActivityName { get; private set; }
        public string ProgressNote { get; private set; }
        public GridClientDescription ApplicableClient { get; private set; }
        public bool IsBackgroundActivity { get; private set; }
    }

    [Serializable]
    public class NodeActivityCompletedMessage : NodeMessage
    {
        public NodeActivityCompletedMessage(int activityId)
        {
            ActivityId = activityId;
        }

        public int ActivityId { get; private set; }
    }

    /// <summary>
    /// The node has loaded the client's snapshot, so file data may now be sent to it.
    /// </summary>
    [Serializable]
    public class NodeSnapshotLoadedMessage : NodeMessage
    {
    }

    /// <summary>
    /// The node is ready to receive the data it requested.
    /// </summary>
    [Serializable]
    public class NodeSnapshotDataDownloadRequestMessage : NodeMessage
    {
    }

    /// <summary>
    /// The files the node is missing to build the client's snapshot.
    /// </summary>
    [Serializable]
    public class NodeSnapshotDataRequestMessage : NodeMessage
    {
        /// <summary>
        /// Four independent request lists: members by MemberId, and assemblies, snapshot members
        /// and NuGet file dependencies by path. Each array is stored as given, with no copy or null
        /// check.
        /// </summary>
        public NodeSnapshotDataRequestMessage(MemberId[] requestedMembers, FilePath[] requestedAssemblies, FilePath[] requestedSnapshotMembers, FilePath[] nugetFileDependencies)
        {
            RequestedMembers = requestedMembers;
            RequestedAssemblies = requestedAssemblies;
            RequestedSnapshotMembers = requestedSnapshotMembers;
            NugetFileDependencies = nugetFileDependencies;
        }

        public MemberId[] RequestedMembers { get; private set; }
        public FilePath[] RequestedAssemblies { get; private set; }
        public FilePath[] RequestedSnapshotMembers { get; private set; }
        public FilePath[] NugetFileDependencies { get; private set; }
    }

    [Serializable]
    public class NodePackageDependenciesRequiredMessage : NodeMessage
    {
        /// <summary>
        /// The dependency array is stored as given, without copying.
        /// </summary>
        public NodePackageDependenciesRequiredMessage(UserNugetPackageDependency[] packageDependencies)
        {
            PackageDependencies = packageDependencies;
        }

        public UserNugetPackageDependency[] PackageDependencies { get; private set; }
    }

    /// <summary>
    /// Work the node has started for other clients, which takes capacity from this one.
    /// </summary>
    [Serializable]
    public class NodeTasksStartedForOtherClientsMessage : NodeMessage
    {
        /// <summary>
        /// Each entry records a task's client and thread count, so the receiver can tell how many
        /// of the node's threads other clients hold.
        /// </summary>
        public NodeTasksStartedForOtherClientsMessage(NodeTaskInProgress[] tasks)
        {
            Tasks = tasks;
        }

        public NodeTaskInProgress[] Tasks { get; private set; }
    }

    [Serializable]
    public class NodeTaskCompletedForOtherClientMessage : NodeMessage
    {
        /// <summary>
        /// Carries only the task id, the same Guid an earlier NodeTaskInProgress entry held.
        /// </summary>
        public NodeTaskCompletedForOtherClientMessage(Guid taskId)
        {
            TaskId = taskId;
        }

        public Guid TaskId { get; private set; }
    }

    /// <summary>
    /// Not a message itself, since it does not derive from GridMessage. The contract's reflection
    /// filter passes it over, and it travels only as an element of
    /// NodeTasksStartedForOtherClientsMessage.Tasks.
    /// </summary>
    [Serializable]
    public class NodeTaskInProgress
    {
        public NodeTaskInProgress(Guid taskId, GridClientDescription clientDescription, int taskThreads)
        {
            TaskId = taskId;
            ClientDescription = clientDescription;
            TaskThreads = taskThreads;
        }

        public Guid TaskId { get; private set; }
        public GridClientDescription ClientDescription { get; private set; }
        public int TaskThreads { get; private set; }
    }

    [Serializable]
    public class TaskProcessIdAssignedMessage : NodeMessage
    {
        /// <summary>
        /// Links a process id to a task by TaskId; no other data is carried.
        /// </summary>
        public TaskProcessIdAssignedMessage(Guid taskId, int processId)
        {
            TaskId = taskId;
            ProcessId = processId;
        }

        public Guid TaskId { get; private set; }
        public int ProcessId { get; private set; }
    }

    [Serializable]
    public class NodeErrorMessage : NodeMessage
    {
        /// <summary>
        /// Wraps a CapturedError object, unlike NodeUserErrorMessage, which carries only plain
        /// message and detail strings.
        /// </summary>
        public NodeErrorMessage(CapturedError error)
        {
            Error = error;
        }

        public CapturedError Error { get; private set; }
    }

    /// <summary>
    /// An error the user must see (shown as a global error naming the node).
    /// </summary>
    [Serializable]
    public class NodeUserErrorMessage : NodeMessage
    {
        public NodeUserErrorMessage(string message, string detail)
        {
            Message = message;
            Detail = detail;
        }

        public string Message { get; private set; }
        public string Detail { get; private set; }
    }

    [Serializable]
    public class NodeRdiComponentStructuresRequestedMessage : NodeMessage
    {
        /// <summary>
        /// Carries a CorrelationId, the test that gives the request its context, and the ids of the
        /// component structures wanted.
        /// </summary>
        public NodeRdiComponentStructuresRequestedMessage(Guid correlationId, TestName contextualTest, RdiComponentStructureId[] requestedStructureIds)
        {
            CorrelationId = correlationId;
            ContextualTest = contextualTest;
            RequestedStructureIds = requestedStructureIds;
        }

        public Guid CorrelationId { get; private set; }
        public TestName ContextualTest { get; private set; }
        public RdiComponentStructureId[] RequestedStructureIds { get; private set; }
    }

    /// <summary>
    /// The four classes from here on each pair a CorrelationId with an RdiQueryResult of a
    /// different payload type. The class, not any field, tells which kind of query a reply answers.
    /// </summary>
    [Serializable]
    public class NodeRdiScopeFrameProvidedMessage : NodeMessage
    {
        public NodeRdiScopeFrameProvidedMessage(Guid correlationId, RdiQueryResult<ResolvedScopeFrame> frame)
        {
            CorrelationId = correlationId;
            Frame = frame;
        }

        public Guid CorrelationId { get; private set; }
        public RdiQueryResult<ResolvedScopeFrame> Frame { get; private set; }
    }

    [Serializable]
    public class NodeRdiScopeFrameCountProvidedMessage : NodeMessage
    {
        public NodeRdiScopeFrameCountProvidedMessage(Guid correlationId, RdiQueryResult<RdiResolvedScopeFrameCount> frameCount)
        {
            CorrelationId = correlationId;
            FrameCount = frameCount;
        }

        public Guid CorrelationId { get; private set; }
        public RdiQueryResult<RdiResolvedScopeFrameCount> FrameCount { get; private set; }
    }

    [Serializable]
    public class NodeRdiScopeTablesProvidedMessage : NodeMessage
    {
        public NodeRdiScopeTablesProvidedMessage(Guid correlationId, RdiQueryResult<RdiReadScopeTablesResponse> response)
        {
            CorrelationId = correlationId;
            Response = response;
        }

        public Guid CorrelationId { get; private set; }
        public RdiQueryResult<RdiReadScopeTablesResponse> Response { get; private set; }
    }

    [Serializable]
    public class NodeRdiDataValuesProvidedMessage : NodeMessage
    {
        public NodeRdiDataValuesProvidedMessage(Guid correlationId, RdiQueryResult<RdiReadDataValuesResponse> response)
        {
            CorrelationId = correlationId;
            Response = response;
        }

        public Guid CorrelationId { get; private set; }
        public RdiQueryResult<RdiReadDataValuesResponse> Response { get; private set; }
    }

    /// <summary>
    /// Unlike the replies above, it has no CorrelationId. The details list is stored as given.
    /// </summary>
    [Serializable]
    public class NodeRdiStorageInspectionDetailsProvidedMessage : NodeMessage
    {
        public NodeRdiStorageInspectionDetailsProvidedMessage(IList<RdiInspectableStorageDetails> details)
        {
            Details = details;
        }

        public IList<RdiInspectableStorageDetails> Details { get; private set; }
    }
}
