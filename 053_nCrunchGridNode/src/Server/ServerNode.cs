/*
 * One client connection is driven through a fixed cycle. A snapshot message replaces the node's
 * snapshot, and every file, assembly or package still missing is asked for once. Each received or
 * failed download, and each no-data reply, marks an item as no longer outstanding. Once nothing is
 * outstanding, the snapshot is ready and work requests start. A work request is sent only when
 * none is pending and the task processor has threads free. Each task the client returns is started
 * on the processor and its id remembered, so that the completion event can be answered with a
 * result message and a new work request. All state is guarded by one lock, taken by every public
 * entry point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.Hashing;
using nCrunch.Core.Processing;
using nCrunch.TestExecution;

namespace nCrunch.GridNode
{
    /// <summary>
    /// This node's side of one client connection. It takes the client's snapshot, asks for the
    /// files it lacks, and once it has them asks the client for work whenever it has threads
    /// free, runs the tasks it is given and sends back their results.
    /// </summary>
    public class ServerNode : IServerNode
    {
        private readonly object _lockHandle = new object();
        private readonly INetworkServer _networkServer;
        private readonly GridClientId _gridClientId;
        /// <summary>
        /// Items already requested from the client since the current snapshot was loaded; loading a
        /// new snapshot clears it.
        /// </summary>
        private readonly HashSet<object> _requestedData = new HashSet<object>();
        /// <summary>
        /// Tasks the client has planned for this node, keyed by task id. A planned task holds back
        /// work requests until enough threads are free for it.
        /// </summary>
        private readonly Dictionary<Guid, NodePlannedTaskAssignment> _plannedTasks = new Dictionary<Guid, NodePlannedTaskAssignment>();
        /// <summary>
        /// Ids of tasks started for this client. Only completions of these are reported back.
        /// </summary>
        private readonly HashSet<Guid> _tasksInProgress = new HashSet<Guid>();
        private NodeSnapshot _nodeSnapshot;
        private bool _snapshotIsReady;
        private bool _awaitingWork;
        /// <summary>
        /// Incremented with each work request. A no-work reply clears the pending state only if it
        /// carries the latest id, so a reply to an older request is ignored.
        /// </summary>
        private long _syncId;
        private TrackedActivity _synchronisationActivity;

        public ServerNode(GridAddress address, INetworkServer networkServer)
        {
            Address = address;
            _networkServer = networkServer;
            _gridClientId = new GridClientId(address.ToString());
            // The user name stays null until a snapshot message supplies it.
            ClientDescription = new GridClientDescription(address, null);
        }

        public GridAddress Address { get; private set; }

        public GridClientDescription ClientDescription { get; private set; }

        public INodeSnapshot NodeSnapshot => _nodeSnapshot;

        private void send(NodeMessage message)
        {
            _networkServer.SendMessage(message, Address);
        }

        public void ProcessMessage(ClientMessage message)
        {
            lock (_lockHandle)
            {
                // Work, kill and planning messages are handled whether or not a snapshot exists.
                // The remaining messages concern the snapshot and are ignored until one has
                // arrived.
                if (message is ClientSnapshotMessage snapshotMessage)
                    loadSnapshot(snapshotMessage);
                else if (message is ClientProcessingQueueUpdatedMessage)
                    requestWork();
                else if (message is ClientNoWorkResponseMessage noWorkResponse)
                {
                    if (noWorkResponse.SyncId == _syncId)
                        _awaitingWork = false;
                }
                else if (message is ClientWorkResponseMessage workResponse)
                    processWork(workResponse);
                else if (message is ClientKillTaskRequestedMessage killTaskRequest)
                    ServiceLocator.Get<INodeTaskProcessor>().KillTask(killTaskRequest.TaskId);
                else if (message is ClientPlannedTaskAssignedMessage plannedTask)
                    _plannedTasks[plannedTask.TaskId] = new NodePlannedTaskAssignment(Address, plannedTask.TaskId, plannedTask.ThreadCount);
                else if (message is ClientPlannedTaskReassignedMessage reassignedTask)
                {
                    // Once the reassigned task no longer holds threads back, a work request may
                    // now go out.
                    _plannedTasks.Remove(reassignedTask.TaskId);
                    requestWork();
                }
                else if (_nodeSnapshot == null)
                    Logger.LogLine("Ignoring " + message + " from " + Address + ": no snapshot has been received");
                else
                    processSnapshotMessage(message);
            }
        }

        private void processSnapshotMessage(ClientMessage message)
        {
            if (message is ClientComponentAddedMessage componentAdded)
            {
                if (_nodeSnapshot.CanAddComponent(componentAdded.Component))
                    _nodeSnapshot.AddComponent(componentAdded.Component, componentAdded.SnapshotVersion);
                else
                    Logger.LogLine("Component " + componentAdded.Component + " from " + Address + " cannot be placed on this node");
            }
            else if (message is ClientComponentRemovedMessage componentRemoved)
                _nodeSnapshot.RemoveComponent(componentRemoved.ComponentUniqueName, componentRemoved.SnapshotVersion);
            else if (message is ClientSnapshotMemberDataRemovedMessage memberRemoved)
            {
                // The removed member's rebased file is deleted only if it is present.
                var file = _nodeSnapshot.GetRebasedSnapshotMemberFilePath(memberRemoved.OriginalFilePathOnClient);
                if (file.Exists())
                    file.Delete();
            }
            else if (message is ClientComponentMemberNoDataMessage memberNoData)
                _nodeSnapshot.MemberDataReceived(memberNoData.MemberId);
            else if (message is ClientAssemblyNoDataMessage assemblyNoData)
                _nodeSnapshot.AssemblyDataReceived(assemblyNoData.OriginalFilePathOnClient);
            else if (message is ClientSnapshotMemberNoDataMessage snapshotMemberNoData)
                _nodeSnapshot.SnapshotMemberDataReceived(snapshotMemberNoData.OriginalFilePathOnClient);
            else if (message is ClientNugetPackageFilesMessage packageFiles)
                _nodeSnapshot.PackageFilesIdentified(packageFiles.Packages);
            else if (message is ClientSnapshotDataDescriptionMessage dataDescription)
            {
                // The stored snapshot's size accounting is adjusted to the client's file sizes,
                // and the download of the data is then requested.
                _nodeSnapshot.AdjustStoredSnapshotDataSize(dataDescription.FileSizesByPath);
                send(new NodeSnapshotDataDownloadRequestMessage());
            }
            else
                Logger.LogLine("This node does not serve " + message + " from " + Address);

            // Every snapshot message may add or settle outstanding items, so the data or work
            // requests are re-evaluated afterwards.
            requestDataOrWork();
        }

        private void loadSnapshot(ClientSnapshotMessage message)
        {
            // The previous snapshot is released first. The ready flag and the requested set are
            // then reset, so no work is asked for and every missing item of the new snapshot is
            // requested again.
            _nodeSnapshot?.StopUsingSnapshot();
            _snapshotIsReady = false;
            _requestedData.Clear();
            ClientDescription = new GridClientDescription(Address, message.UserName);
            Logger.LogLine("Loading snapshot of " + message.UsageIdentifier + " for " + ClientDescription);

            var tracker = ServiceLocator.Get<INodeActivityTracker>();
            // Only one synchronisation activity is tracked per connection, so any earlier one is
            // stopped.
            if (_synchronisationActivity != null)
                tracker.StopTrackingActivity(_synchronisationActivity);
            _synchronisationActivity = tracker.TrackActivity("Synchronising solution data", ClientDescription, false);

            _nodeSnapshot = new NodeSnapshot(message.Snapshot, ClientDescription, message.NugetPackageDirectoriesOnClient);
            send(new NodeSnapshotLoadedMessage());
            requestDataOrWork();
        }

        /// <summary>
        /// Asks once for each file or package still missing; when nothing is missing the snapshot
        /// is ready and work is requested.
        /// </summary>
        private void requestDataOrWork()
        {
            // HashSet.Add returns true only for items not yet in the set, so each item passes this
            // filter once per loaded snapshot. ToArray forces the filtering right away.
            var packages = _nodeSnapshot.PackageDependenciesRequiringData.Where(_requestedData.Add).ToArray();
            if (packages.Length > 0)
                send(new NodePackageDependenciesRequiredMessage(packages));

            var members = _nodeSnapshot.MembersRequiringData.Where(m => _requestedData.Add(m)).ToArray();
            var assemblies = _nodeSnapshot.RebasedAssembliesRequiringDataByOriginalPath.Where(_requestedData.Add).ToArray();
            var snapshotMembers = _nodeSnapshot.SnapshotMembersRequiringDataByOriginalPath.Where(_requestedData.Add).ToArray();
            var packageFiles = _nodeSnapshot.PackageDependencyFilesRequiringData.Where(_requestedData.Add).ToArray();
            // All missing files go in one request message, which is sent only when at least one is
            // new.
            if (members.Length + assemblies.Length + snapshotMembers.Length + packageFiles.Length > 0)
                send(new NodeSnapshotDataRequestMessage(members, assemblies, snapshotMembers, packageFiles));

            if (_nodeSnapshot.DataFromClientIsRequired)
            {
                if (_synchronisationActivity != null)
                {
                    // Integer division rounds down; for example, 2,560,000 bytes expected shows as
                    // 2500 KB.
                    _synchronisationActivity.ProgressNote = (_nodeSnapshot.DataSizeExpected / 1024) + " KB to receive";
                    ServiceLocator.Get<INodeActivityTracker>().ActivityProgressNoteUpdated(_synchronisationActivity);
                }

                return;
            }

            // Readiness is declared only once per snapshot, which also ends the synchronisation
            // activity.
            if (!_snapshotIsReady)
            {
                _snapshotIsReady = true;
                Logger.LogLine("Snapshot of " + ClientDescription + " is complete on this node");
                if (_synchronisationActivity != null)
                    ServiceLocator.Get<INodeActivityTracker>().StopTrackingActivity(_synchronisationActivity);
                _synchronisationActivity = null;
            }

            requestWork();
        }

        /// <summary>
        /// Asks the client for work when the snapshot is complete, no request is outstanding and
        /// threads are free (as many as a planned task needs, when one is planned here).
        /// </summary>
        public void RequestWork()
        {
            lock (_lockHandle)
                requestWork();
        }

        private void requestWork()
        {
            // No request is made before the snapshot is complete or while an earlier request is
            // still pending.
            if (!_snapshotIsReady || _awaitingWork)
                return;

            var processor = ServiceLocator.Get<INodeTaskProcessor>();
            // The first lane from the processor is used; NodeTaskProcessor always offers only lane
            // 0.
            var laneId = processor.GetLaneIdsInReverseCapacityOrder().First();
            var availableThreads = processor.GetAvailableThreadsForLane(laneId);
            // Only one planned task is considered, whichever the dictionary yields first. With 4
            // threads free and a planned task needing 6, no request is sent.
            var plannedTask = _plannedTasks.Values.FirstOrDefault();
            if (availableThreads <= 0 || (plannedTask != null && availableThreads < plannedTask.RequiredThreads))
                return;

            _awaitingWork = true;
            // The pending flag is set before sending, and the request carries the new sync id.
            send(new NodeWorkRequestMessage(processor.GetResourcesInUse(), _nodeSnapshot.Snapshot.Version, laneId, availableThreads, ++_syncId, plannedTask?.PlannedTaskId ?? Guid.Empty));
        }

        private void processWork(ClientWorkResponseMessage message)
        {
            // Any work response ends the pending request, whatever its sync id.
            _awaitingWork = false;
            var snapshot = _nodeSnapshot.Snapshot;
            var processor = ServiceLocator.Get<INodeTaskProcessor>();
            // Build, analysis and test instructions are handled in that order; the build list is
            // cast to the base type so the lists can be joined.
            var instructions = message.BuildInstructions.Cast<NodeTaskInstruction>().Concat(message.AnalysisInstructions).Concat(message.TestInstructions);
            foreach (var instruction in instructions)
            {
                // A task that arrives is no longer planned, so it stops holding back work
                // requests.
                _plannedTasks.Remove(instruction.TaskId);
                var component = snapshot.SnapshotComponents.FirstOrDefault(c => c.UniqueName == instruction.TargetComponent);
                if (component == null)
                {
                    // An instruction for an unknown component is answered at once as failed, with
                    // zero processing time, and no task is started for it.
                    send(new NodeWorkCompletedMessage(instruction.TaskId, false, "Component " + instruction.TargetComponent + " is not in this node's snapshot", TimeSpan.Zero, null));
                    continue;
                }

                // Members reach the node as files; building reads their content from memory.
                foreach (var member in component.Members)
                    member.EnsureContentIsLoaded();

                TaskLogic task;
                if (instruction is NodeBuildInstruction build)
                    task = new BuildTaskLogic(build.TaskId, component, snapshot.Version, _gridClientId, build.ResourcesUsed, message.CustomEnvironmentVariables, build.ExtractCoverageReportStructure);
                else if (instruction is NodeRunTestsInstruction tests)
                    task = new TestExecutionTaskLogic(tests.TaskId, component, snapshot, tests.TestsToRun, tests.TestFrameworkName, false, tests.ContainsHighPriorityTests, tests.NewProcessTag, tests.ResourcesUsed, _gridClientId, message.CustomEnvironmentVariables, tests.MappingItemCountsByComponentId, null, tests.ThreadCount);
                else
                    task = new AnalysisTaskLogic(instruction.TaskId, component, snapshot, instruction.ResourcesUsed, _gridClientId, message.CustomEnvironmentVariables, null);

                // The id is recorded before the task starts, so that its completion, which may
                // come from another thread right away, is recognised by TaskCompleted.
                _tasksInProgress.Add(task.TaskId);
                processor.ProcessTask(task, instruction.LaneId, instruction.TaskId, ClientDescription, new PerfTracker(), instruction.LogVerbosity);
            }

            // Threads may still be free after these tasks, so another request may follow.
            requestWork();
        }

        public void TaskCompleted(NodeTaskCompletedEvent e)
        {
            lock (_lockHandle)
            {
                var task = e.Task;
                // Removing the id first means a completion is reported at most once. Completions
                // of tasks killed by CleanUp are ignored.
                if (!_tasksInProgress.Remove(task.TaskId))
                    return;

                var loggedText = task.LoggedText.ToString();
                NodeWorkCompletedMessage message;
                if (task is BuildTaskLogic build)
                {
                    // Build errors and warnings are rebased before their output is put into the
                    // message.
                    _nodeSnapshot.RebaseBuildErrorAndWarnings(build.TargetComponent);
                    message = new NodeBuildCompletedMessage(task.TaskId, e.WasSuccessful, loggedText, task.ProcessingTime, task.GetPerfData(), build.TargetComponent.LocalBuildOutput);
                }
                else if (task is TestExecutionTaskLogic tests)
                    message = new NodeTestRunCompletedMessage(task.TaskId, e.WasSuccessful, loggedText, task.ProcessingTime, task.GetPerfData(), _nodeSnapshot.Snapshot.Version, tests.TestOutput, ServiceLocator.Get<Core.WorkspaceManagement.IWorkspaceAllocator>().GetWorkspaceBasePath(), tests.GetCompiledFileVersionsFromTestEnvironment());
                else if (task is AnalysisTaskLogic analysis)
                    message = new NodeAnalysisCompletedMessage(task.TaskId, e.WasSuccessful, loggedText, task.ProcessingTime, task.GetPerfData(), analysis.TargetComponent.LocalAnalysisOutput);
                else
                    message = new NodeWorkCompletedMessage(task.TaskId, e.WasSuccessful, loggedText, task.ProcessingTime, task.GetPerfData());

                send(message);
                // The task is freed only after its result has been sent, and its threads then go
                // to a new work request.
                task.Free();
                requestWork();
            }
        }

        public FilePath GetFileDownloadLocation(IClientFileDataMessage message)
        {
            lock (_lockHandle)
            {
                // Without a snapshot there is nowhere to put a download, and null is returned.
                if (_nodeSnapshot == null)
                    return null;

                switch (message.MessageType)
                {
                    case FileDataMessageType.ComponentMember:
                        // A member id not found in the snapshot gives null.
                        return _nodeSnapshot.GetComponentMemberInSnapshot(((ClientComponentMemberDataMessage)message).MemberId)?.FilePath;
                    case FileDataMessageType.Assembly:
                        return _nodeSnapshot.GetRebasedReferencedAssemblyFilePath(message.OriginalFilePathOnClient);
                    case FileDataMessageType.NugetFile:
                        return _nodeSnapshot.GetNugetFilePathOnNode(message.OriginalFilePathOnClient);
                    default:
                        return _nodeSnapshot.GetRebasedSnapshotMemberFilePath(message.OriginalFilePathOnClient);
                }
            }
        }

        /// <summary>
        /// A member sent from memory (an unsaved editor buffer) is written to its file here.
        /// </summary>
        public void FileDownloadCompleted(IClientFileDataMessage message, byte[] dataInMemory)
        {
            lock (_lockHandle)
            {
                if (_nodeSnapshot == null)
                    return;

                // Data in memory is only expected for component members, so the message is cast as
                // one. Other data is looked up in its usual location.
                var location = dataInMemory != null ? _nodeSnapshot.GetComponentMemberInSnapshot(((ClientComponentMemberDataMessage)message).MemberId)?.FilePath : GetFileDownloadLocation(message);
                if (location != null)
                {
                    if (dataInMemory != null)
                    {
                        location.Directory.EnsureExists();
                        location.WriteContent(dataInMemory);
                    }

                    // The cached hash is refreshed for the newly written file.
                    ServiceLocator.Get<IHashCache>().UpdateFileHash(location);
                }

                // The item is marked received even when no location was found, so it stops being
                // outstanding.
                dataReceived(message);
            }
        }

        public void FileDownloadFailed(IClientFileDataMessage message)
        {
            lock (_lockHandle)
            {
                if (_nodeSnapshot == null)
                    return;

                Logger.LogLine("The client at " + Address + " could not send " + message);
                // A failed download is counted as received, so synchronisation is not left waiting
                // for it and the snapshot can still become ready.
                dataReceived(message);
            }
        }

        private void dataReceived(IClientFileDataMessage message)
        {
            switch (message.MessageType)
            {
                case FileDataMessageType.ComponentMember:
                    _nodeSnapshot.MemberDataReceived(((ClientComponentMemberDataMessage)message).MemberId);
                    break;
                case FileDataMessageType.Assembly:
                    _nodeSnapshot.AssemblyDataReceived(message.OriginalFilePathOnClient);
                    break;
                case FileDataMessageType.NugetFile:
                    _nodeSnapshot.NugetFileDataReceived(message.OriginalFilePathOnClient);
                    break;
                default:
                    _nodeSnapshot.SnapshotMemberDataReceived(message.OriginalFilePathOnClient);
                    break;
            }

            // Every settled item may complete the snapshot, so data or work requests are
            // re-evaluated.
            requestDataOrWork();
        }

        /// <summary>
        /// The client has gone: its tasks are stopped and its snapshot goes back to the store.
        /// </summary>
        public void CleanUp()
        {
            lock (_lockHandle)
            {
                // Each task started for this client is killed. Clearing the ids makes
                // TaskCompleted ignore their later completion events.
                foreach (var taskId in _tasksInProgress)
                    ServiceLocator.Get<INodeTaskProcessor>().KillTask(taskId);
                _tasksInProgress.Clear();

                if (_synchronisationActivity != null)
                    ServiceLocator.Get<INodeActivityTracker>().StopTrackingActivity(_synchronisationActivity);

                // The snapshot is released and dropped; later messages and downloads find no
                // snapshot and are ignored.
                _nodeSnapshot?.StopUsingSnapshot();
                _nodeSnapshot = null;
            }
        }
    }
}
