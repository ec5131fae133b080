/*
 * Acts as the local side of one remote grid node: it connects through an INetworkClient, turns
 * node messages into local events and processing-queue updates, and answers the node's requests.
 * Events for this node are filtered by its address, and Description, which ProcessNodeDescription
 * sets and a disconnect clears, supplies the node id that most handlers need. Snapshot files move
 * in two steps: a data request is answered with a map of paths to byte sizes, then a download
 * request sends the data. File-data messages are held in a queue until the node reports that the
 * snapshot is loaded. Work requests pull tasks from the processing queue, and those tasks are
 * tracked until the node reports them complete or AbortProcessing resets them. The synchronise,
 * add and remove calls do nothing until SendSnapshot has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Client.TestPipeline;
using nCrunch.Client.UI;
using nCrunch.Client.UI.External;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Hashing;
using nCrunch.Core.Processing;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;

namespace nCrunch.Client.Grid
{
    /// <summary>
    /// Holds connection state, request lists and in-flight tasks for one server reference. Most
    /// message and completion handlers read Description.Id without a null check, so they rely on
    /// ProcessNodeDescription having run for the current connection.
    /// </summary>
    public class ClientNode
    {
       /// <summary>
       /// Taken from the server reference and never changed. It is the key for the node-level event
       /// subscriptions made in the constructor and removed in CleanUp.
       /// </summary>
       private readonly GridAddress _address;

       /// <summary>
       /// The disconnected handler calls this before it clears Description, so a subscriber can
       /// still read the node's description.
       /// </summary>
       public delegate void OnDisconnectDelegate( ClientNode node, string failureMessage );
       private readonly INetworkClient _client;
       /// <summary>
       /// Tasks sent to the node that have no completion yet. tryToSupplyWorkForNode adds them,
       /// handleWorkCompletion removes them one at a time, and AbortProcessing clears them all.
       /// </summary>
       private readonly List<RemotelyExecutingTask> _tasksBeingProcessedByNode = new List<RemotelyExecutingTask>();
       /// <summary>
       /// Unique names of the components the node is taken to hold. SendSnapshot seeds it and
       /// AddComponent and RemoveComponent keep it current. It also limits which NuGet packages
       /// count as advertised to the node.
       /// </summary>
       private readonly HashSet<ComponentUniqueName> _componentsExistingOnNode = new HashSet<ComponentUniqueName>();
       /// <summary>
       /// Set only by SendSnapshot. Until it is set, the synchronise, add and remove calls return
       /// at once, and no NuGet package counts as advertised.
       /// </summary>
       private bool _snapshotSent;
       /// <summary>
       /// This list and the three that follow gather the node's requests across every data request
       /// message. sendRequestedData drains all four when the node asks for the download.
       /// </summary>
       private List<MemberId> _requestedComponentMemberIds = new List<MemberId>();
       private List<FilePath> _requestedReferencedAssemblies = new List<FilePath>();
       private List<FilePath> _requestedSnapshotMembers = new List<FilePath>();
       private List<FilePath> _requestedNugetPackageFiles = new List<FilePath>();
       /// <summary>
       /// Records, for each package the node has asked for, the exact files found in the local
       /// cache. sendRequestedData only serves NuGet files that appear in one of these sets.
       /// </summary>
       private Dictionary<UserNugetPackageDependency, HashSet<FilePath>> _knownNugetPackageFiles = new Dictionary<UserNugetPackageDependency, HashSet<FilePath>>();
       /// <summary>
       /// Stays false until the node sends NodeSnapshotLoadedMessage. Until then, file-data
       /// messages go into _queuedFileDataMessages and are not sent.
       /// </summary>
       private bool _nodeHasLoadedSnapshot;
       private readonly AppliedGridServerReference _serverReference;
       /// <summary>
       /// Parsed from the node description's filter string. It is passed to the processing queue on
       /// every task fetch for this node.
       /// </summary>
       private TestSelectorExpressions.SelectorNode _testFilter;
       /// <summary>
       /// Guards Connect against opening a second connection. It is reset only when the current
       /// socket reports a disconnect.
       /// </summary>
       private bool _socketOpen;
       public OnDisconnectDelegate OnDisconnect;
       /// <summary>
       /// Kept in arrival order and flushed in that order once the node reports the snapshot
       /// loaded.
       /// </summary>
       private List<IClientFileDataMessage> _queuedFileDataMessages = new List<IClientFileDataMessage>();

        /// <summary>
        /// The access key and security settings are applied to the client before any Connect call
        /// uses it. LastDisconnected starts at the construction time, so a node that has never
        /// connected still has a value.
        /// </summary>
        public ClientNode( AppliedGridServerReference serverReference )
        {
            _serverReference = serverReference;
            _address = serverReference.Address;
            _client = ServiceLocator.Get<INetworkClient>();
            _client.SetAccessKey( serverReference.AccessKey );
            _client.SetSecurity( serverReference.UseEncryption, serverReference.PublicKeyHash );
            Activities = new List<ClientNodeActivity>();
            Errors = new List<CapturedError>();
            LastDisconnected = CurrentDate.UtcNow;

            // Each subscription is keyed by _address, so only events for this node's address reach
            // these handlers. CleanUp removes the same five.
            EventRouter.SubscribeTo<RemoteServerErrorEvent>( remoteServerError, EventSubscriptionThread.CurrentThread, _address );
            EventRouter.SubscribeTo<GridNodeErrorsClearedEvent>( gridNodeErrorsCleared, EventSubscriptionThread.CurrentThread, _address );
            EventRouter.SubscribeTo<GridNodeRestartRequestedEvent>( restartRequested, EventSubscriptionThread.CurrentThread, _address );
            EventRouter.SubscribeTo<NetworkClientConnectedEvent>( connected, EventSubscriptionThread.CurrentThread, _address );
            EventRouter.SubscribeTo<NetworkClientDisconnectedEvent>( disconnected, EventSubscriptionThread.CurrentThread, _address );
        }

        public int SocketId
        {
            get
            {
                // Returns -1 when no client is held, so callers always get a number.
                return _client?.SocketId ?? -1;
            }
        }

        /// <summary>
        /// Connection and disconnection events are keyed by address, so the socket id check drops
        /// events from any socket other than the one this client currently owns.
        /// </summary>
        private void connected( NetworkClientConnectedEvent e )
        {
            if ( e.SocketId != _client.SocketId )
                return;

            Status = "Negotiating";
            EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
        }

        public DateTime LastDisconnected { get; set; }

        /// <summary>
        /// OnDisconnect runs first, while Description is still set. After that, _socketOpen is
        /// cleared so Connect can open a new socket. The RDI subscriptions from
        /// ProcessNodeDescription are removed using the same keys. Tasks in flight are left alone
        /// here; AbortProcessing resets them.
        /// </summary>
        private void disconnected( NetworkClientDisconnectedEvent e )
        {
            if ( e.SocketId != _client.SocketId )
                return;

            if ( OnDisconnect != null )
                OnDisconnect( this, e.FailureMessage );

            _socketOpen = false;
            IsConnecting = false;
            if ( Description != null )
            {
                EventRouter.UnsubscribeFrom<RdiGridTestStorageCleanupRequestedEvent>( testStorageCleanupRequested, Description.Id );
                EventRouter.UnsubscribeFrom<RdiStorageInspectionRefreshRequestedEvent>( rdiStorageInspectionRefreshRequested, Address );
                EventRouter.UnsubscribeFrom<RdiStorageDeleteRequestedEvent>( rdiStorageDeleteRequestedEvent, Address );
            }
            // A null Description makes IsActive false and marks the node as needing a new
            // description before its handlers can use Description.Id again.
            Description = null;
            LastDisconnected = CurrentDate.UtcNow;
        }

        /// <summary>
        /// Removes every subscription this instance made, including the RDI ones if a description
        /// is held, and only then disposes the network client. This way no handler that sends
        /// through _client is still attached to the disposed client.
        /// </summary>
        public void CleanUp()
        {
            EventRouter.UnsubscribeFrom<RemoteServerErrorEvent>( remoteServerError, _address );
            EventRouter.UnsubscribeFrom<GridNodeErrorsClearedEvent>( gridNodeErrorsCleared, _address );
            EventRouter.UnsubscribeFrom<GridNodeRestartRequestedEvent>( restartRequested, _address );
            EventRouter.UnsubscribeFrom<NetworkClientConnectedEvent>( connected, _address );
            EventRouter.UnsubscribeFrom<NetworkClientDisconnectedEvent>( disconnected, _address );

            if ( Description != null )
            {
                EventRouter.UnsubscribeFrom<RdiGridTestStorageCleanupRequestedEvent>( testStorageCleanupRequested, Description.Id );
                EventRouter.UnsubscribeFrom<RdiStorageInspectionRefreshRequestedEvent>( rdiStorageInspectionRefreshRequested, Address );
                EventRouter.UnsubscribeFrom<RdiStorageDeleteRequestedEvent>( rdiStorageDeleteRequestedEvent, Address );
            }

            _client.Dispose();
        }

        public void RequestRdiTestData( RdiTestDataRequest request )
        {
            _client.SendMessage( new ClientRdiTestDataRequestMessage( request ) );
        }

        /// <summary>
        /// The reply comes back as NodeRdiScopeTablesProvidedMessage and is published with this
        /// correlation id, so the requester can match it.
        /// </summary>
        public void RequestRdiScopeTables( RdiReadScopeTablesRequest request, Guid correlationId )
        {
            _client.SendMessage( new ClientRdiScopeTablesRequestedMessage( request, correlationId ) );
        }

        /// <summary>
        /// abortTask does not touch _tasksBeingProcessedByNode, so the foreach can run safely, and
        /// the list is cleared once afterwards.
        /// </summary>
        public void AbortProcessing()
        {
            foreach ( var task in _tasksBeingProcessedByNode )
                abortTask( task.Task );

            _tasksBeingProcessedByNode.Clear();
        }

        /// <summary>
        /// Resets one remote task so the queue can schedule it again. The task is appended to the
        /// log, set to Unprocessed, marked as no longer on the grid, and has its kill-request
        /// subscription from tryToSupplyWorkForNode removed. A type-specific abort event is then
        /// published. The log text reads GridNodeToExecuteOn before anything is cleared.
        /// </summary>
        public void abortTask( LocalProcessingTask task )
        {
            task.LoggedText.AppendLine( "\r\nNCrunch failed to complete processing of this task because the grid node responsible for it (" + task.GridNodeToExecuteOn + ") was unexpectedly disconnected." );
            task.State = TaskState.Unprocessed;
            ServiceLocator.Get<IProcessingQueue>().MarkTaskAsNoLongerExecutingOnGrid( task );

            EventRouter.Publish( new TaskAbortedEvent( task ) );
            EventRouter.UnsubscribeFrom<KillTaskRequestedEvent>( killTaskRequested, task.TaskId );

            if ( task is LocalTestExecutionTask)
            {
                EventRouter.Publish( new TestExecutionAbortedEvent(
                    task.TargetComponent,
                    ( (LocalTestExecutionTask)task ).TestIdsToExecute.ToArray(),
                    task.TaskId ) );

                // Cleared only for test tasks, and only after the abort event has been published.
                // Build and analysis aborts pass the node in their events and keep it set.
                task.GridNodeToExecuteOn = null;
            }
            else if ( task is LocalBuildTask )
            {
                EventRouter.Publish( new BuildAbortedEvent( task.TargetComponent ,task.GridNodeToExecuteOn) );
            }
            else if ( task is LocalAnalysisTask )
            {
                EventRouter.Publish( new AnalysisAbortedEvent( task.TargetComponent, task.GridNodeToExecuteOn ) );
            }
        }

        /// <summary>
        /// Clearing Activities removes the placeholder "Connecting" activity that Connect added.
        /// The RDI subscriptions made here use Description.Id or Address as keys, and disconnected
        /// and CleanUp remove them with the same keys.
        /// </summary>
        public void ProcessNodeDescription( NodeDescriptionMessage message )
        {
            Description = message.Description;
            Activities.Clear();

            // The filter is parsed only when the description carries one.
            if (Description.TestFilter != null)
                _testFilter = SelectorNode.FromString( Description.TestFilter );

            Status = "Initialising";
            EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );

            Logger.LogLine( LogVerbosity.Debug, "Connection established with remote grid node at " + _address );

            EventRouter.SubscribeTo<RdiGridTestStorageCleanupRequestedEvent>( testStorageCleanupRequested, EventSubscriptionThread.CurrentThread, Description.Id );
            EventRouter.SubscribeTo<RdiStorageInspectionRefreshRequestedEvent>( rdiStorageInspectionRefreshRequested, EventSubscriptionThread.CurrentThread, Address );
            EventRouter.SubscribeTo<RdiStorageDeleteRequestedEvent>( rdiStorageDeleteRequestedEvent, EventSubscriptionThread.CurrentThread, Address );
        }


        /// <summary>
        /// Gathers the RDI storage ids of tests whose last run executed on this node and still
        /// point at storage. No message is sent when that list is empty. This runs when the node
        /// reports its snapshot loaded.
        /// </summary>
        private void cleanUpNodeRdiSnapshotStorage()
        {
            var rdiStorageIds = ServiceLocator.Get<IModelDataStore>().AllTests
                .Where( t => t.HasRun && t.ExecutionOutput.ExecutedOnNode == Description.Id && t.ExecutionOutput.RdiStorageId != null )
                .Select( t => t.ExecutionOutput.RdiStorageId ).ToArray();

            if ( rdiStorageIds.Length > 0 )
                _client.SendMessage( new ClientRdiSnapshotStorageCleanupRequestedMessage( rdiStorageIds ) );
        }

        /// <summary>
        /// Each reported error is added to Errors with the UTC time it arrived. The status event
        /// lets listeners refresh the node's error display.
        /// </summary>
        private void remoteServerError( RemoteServerErrorEvent e )
        {
            Errors.Add( new CapturedError
                            {
                                Message = e.Error,
                                Details = e.Description,
                                ReportedAt = DateTime.UtcNow,
                                ShowErrorIcon = e.ShowErrorIcon
                            } );

            EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
        }

        /// <summary>
        /// Does nothing if a socket is already open or the node is disabled. _socketOpen is set
        /// before the client connects, so a second call made while connecting also returns early.
        /// The placeholder activity uses id -1, so the ordered insert in updateNodeActivity keeps
        /// it ahead of real activities.
        /// </summary>
        public void Connect()
        {
            if ( _socketOpen || !IsEnabled  )
                return;

            _socketOpen = true;

            IsConnecting = true;
            Activities.Add( new ClientNodeActivity( -1, "Connecting to remote server", string.Empty, null, false ) );
            Status = "Connecting";
            EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
            // Each connection gets its own clone of the shared serialization contract.
            _client.Connect( _address, GridMessage.GridMessageSerializationContract.Clone() );
        }

        public bool IsEnabled { get; set; }

        public GridAddress Address
        {
            get { return _address; }
        }

        public GridNodeDescription Description { get; private set; }

        /// <summary>
        /// True only between ProcessNodeDescription and the next disconnect.
        /// </summary>
        public bool IsActive
        {
            get { return Description != null; }
        }

        public bool IsConnecting { get; set; }

        /// <summary>
        /// Set to true on the first work request from the node. This class never sets it back to
        /// false.
        /// </summary>
        public bool IsAvailableForWork { get; private set; }

        public List<CapturedError> Errors { get; private set; }

        /// <summary>
        /// Empties the captured errors when this node's address receives a clear event.
        /// </summary>
        private void gridNodeErrorsCleared( GridNodeErrorsClearedEvent e )
        {
            Errors.Clear();
            EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
        }

        public string Status { get; private set; }

        public List<ClientNodeActivity> Activities { get; private set; }

        public void NotifyProcessingQueueUpdated()
        {
            _client.SendMessage( new ClientProcessingQueueUpdatedMessage() );
        }

        private void restartRequested( GridNodeRestartRequestedEvent e )
        {
            _client.SendMessage( new ClientNodeRestartRequestMessage() );
        }

        /// <summary>
        /// Dispatches one message from the node. The package-dependency check is a separate if and
        /// not part of the else-if chain, so after it runs the message is still tested against the
        /// chain below. Most branches read Description.Id and therefore need a description to be
        /// held; the user-error branch falls back to the address.
        /// </summary>
        public void ProcessMessage( NodeMessage message )
        {
            if ( message is NodePackageDependenciesRequiredMessage nodePackageDependenciesRequiredMessage )
                sendDataForNugetPackages(nodePackageDependenciesRequiredMessage);

            if ( message is NodeSnapshotDataRequestMessage )
                handleRequestForData( (NodeSnapshotDataRequestMessage)message );
            else if ( message is NodeSnapshotDataDownloadRequestMessage )
                sendRequestedData();
            else if ( message is NodeWorkRequestMessage )
            {
                // The work request carries the node's current resources, its snapshot version, the
                // lane, the free worker count, a sync id and an optional planned task id. All of
                // these decide what tryToSupplyWorkForNode hands out.
                IsAvailableForWork = true;

                var workRequestMessage = (NodeWorkRequestMessage)message;

                tryToSupplyWorkForNode(
                    workRequestMessage.ResourcesInUseByNode, 
                    workRequestMessage.CurrentSnapshotVersionOnNode,
                    workRequestMessage.LaneId,
                    workRequestMessage.NumberOfThreadsAvailable,
                    workRequestMessage.SyncId,
                    workRequestMessage.PlannedTaskId );
            }
            else if ( message is NodeWorkCompletedMessage )
                handleWorkCompletion( (NodeWorkCompletedMessage)message );
            else if ( message is NodeStatusUpdatedMessage )
            {
                Status = ( (NodeStatusUpdatedMessage)message ).Status;
                EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
            }
            else if ( message is NodeActivityUpdatedMessage )
            {
                updateNodeActivity( message );
                EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
            }
            else if ( message is NodeActivityCompletedMessage )
            {
                // Removes every activity with the completed id. If no activity matches, nothing
                // happens.
                Activities.RemoveAll( a => a.Id == ( (NodeActivityCompletedMessage)message ).ActivityId );
                EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
            }
            else if ( message is NodeSnapshotLoadedMessage )
            {
                // From here on, file-data messages go straight out. The queued ones are sent in
                // the order they were queued, then the queue is emptied, and then stale RDI
                // storage on the node is cleaned up.
                _nodeHasLoadedSnapshot = true;

                foreach ( var queuedFileDataMessage in _queuedFileDataMessages )
                    _client.SendMessage( queuedFileDataMessage );
                _queuedFileDataMessages.Clear();

                cleanUpNodeRdiSnapshotStorage();
            }
            else if ( message is NodeTasksStartedForOtherClientsMessage tasksStartedForOtherClientsMessage )
            {
                EventRouter.Publish( new GridNodeTasksStartedForOtherClientsEvent(
                    Description.Id, 
                    tasksStartedForOtherClientsMessage.Tasks) );
            }
            else if ( message is NodeTaskCompletedForOtherClientMessage taskCompletedForOtherClientMessage )
            {
                EventRouter.Publish( new GridNodeTaskCompletedForOtherClientEvent(
                    Description.Id,
                    taskCompletedForOtherClientMessage.TaskId ) );
            }
            else if ( message is NodeRdiScopeFrameProvidedMessage rdiScopeFrameProvidedMessage )
            {
                // This branch and the three that follow wrap the node's RDI payload in a typed
                // event. The event carries the node id and the correlation id of the original
                // request.
                EventRouter.Publish( new RdiRemoteDataProvidedEvent<ResolvedScopeFrame>(
                    rdiScopeFrameProvidedMessage.Frame,
                    Description.Id,
                    rdiScopeFrameProvidedMessage.CorrelationId ) );
            }
            else if ( message is NodeRdiScopeFrameCountProvidedMessage rdiScopeFrameCountProvidedMessage )
            {
                EventRouter.Publish( new RdiRemoteDataProvidedEvent<RdiResolvedScopeFrameCount>(
                    rdiScopeFrameCountProvidedMessage.FrameCount,
                    Description.Id,
                    rdiScopeFrameCountProvidedMessage.CorrelationId ) );
            }
            else if ( message is NodeRdiScopeTablesProvidedMessage rdiScopeTablesProvidedMessage )
            {
                EventRouter.Publish( new RdiRemoteDataProvidedEvent<RdiReadScopeTablesResponse>(
                    rdiScopeTablesProvidedMessage.Response,
                    Description.Id,
                    rdiScopeTablesProvidedMessage.CorrelationId ) );
            }
            else if ( message is NodeRdiDataValuesProvidedMessage rdiDataValuesProvidedMessage )
            {
                EventRouter.Publish( new RdiRemoteDataProvidedEvent<RdiReadDataValuesResponse>(
                    rdiDataValuesProvidedMessage.Response,
                    Description.Id,
                    rdiDataValuesProvidedMessage.CorrelationId ) );
            }
            else if ( message is NodeRdiComponentStructuresRequestedMessage componentStructuresRequestedMessage )
            {
                provideRdiComponentStructures(componentStructuresRequestedMessage);
            }
            else if ( message is NodeErrorMessage )
            {
                Errors.Add( ( (NodeErrorMessage)message ).Error );
                EventRouter.Publish( new GridClientNodeStatusUpdatedEvent( Address ) );
            }
            else if ( message is NodeUserErrorMessage )
            {
                var errorMessage = (NodeUserErrorMessage) message;
                var errorManager = ServiceLocator.Get<GlobalErrorManager>();
                // The message prefix uses the node id when a description is held, and the address
                // otherwise.
                errorManager.AddError( new GlobalError( "GRID NODE '" + ( Description == null ? _address.ToString() : Description.Id.ToString() ) + "': " + errorMessage.Message,
                                                        errorMessage.Detail, 
                                                        true ) );
            }
            else if ( message is TaskProcessIdAssignedMessage taskProcessIdAssignedMessage )
            {
                EventRouter.Publish( new TaskProcessIdAssignedEvent(
                    taskProcessIdAssignedMessage.TaskId,
                    taskProcessIdAssignedMessage.ProcessId ) );
            }
            else if (message is NodeRdiStorageInspectionDetailsProvidedMessage rdiStorageInspectionDetailsProvidedMessage)
            {
                // Storage details are turned into rows and sorted by the sort order saved in
                // client settings, then published keyed by this node's address.
                EventRouter.Publish( new RdiStorageInspectionDataProvidedEvent( new TreeGridRowCollection( TreeGridRow.SortRows(
                    RdiStorageInspectionRow.CreateFromInspectableStorageDetails( rdiStorageInspectionDetailsProvidedMessage.Details ), 
                    ServiceLocator.Get<ClientSettings>().RdiStorageInspectorSortOrder.Get().GetDataSortDirectives( typeof(RdiStorageInspectionRow))
                    ) ), Address ) );
            }
        }

        /// <summary>
        /// Looks up the test the node named. Only when that test has run are its structures looked
        /// up by component mapping id. A structure is returned only if its full Id equals the
        /// requested one. For example, a request for A1 and B2 where the test holds A1 and B3
        /// returns A1 and lists B2 as missing. When the test is unknown or has not run, every
        /// requested id is listed as missing.
        /// </summary>
        private void provideRdiComponentStructures( NodeRdiComponentStructuresRequestedMessage componentStructuresRequestedMessage )
        {
            var model = ServiceLocator.Get<IModelDataStore>().GetTest( componentStructuresRequestedMessage.ContextualTest );
            // The capacity is the number of requested ids, which is the most that can be provided.
            var providedStructures = new List<RdiComponentStructure>(componentStructuresRequestedMessage.RequestedStructureIds.Length );

            if ( model != null && model.HasRun )
            {
                var structuresById = model.ExecutionOutput.GetRdiStructuresByComponentMappingId();
                foreach ( var neededStructureId in componentStructuresRequestedMessage.RequestedStructureIds )
                {
                    var providedStructure = structuresById.TryGet( neededStructureId.ComponentMappingId );
                    if (providedStructure != null && providedStructure.Id == neededStructureId)
                        providedStructures.Add( providedStructure );
                }
            }

            var missingIds = componentStructuresRequestedMessage.RequestedStructureIds.Except( providedStructures.Select( s => s.Id ) ).ToArray();
            _client.SendMessage( new ClientRdiStructuresProvidedMessage( componentStructuresRequestedMessage.CorrelationId, providedStructures.ToArray(), missingIds ) );
        }

        /// <summary>
        /// Serves only packages advertised to the node, matched case-insensitively on name and
        /// version. Any other request is logged and skipped. For each match, the files under the
        /// package's local cache folder are listed, or an empty list is used if it is not cached.
        /// That list is recorded in _knownNugetPackageFiles. All packages go out in one message,
        /// even when none matched.
        /// </summary>
        private void sendDataForNugetPackages(NodePackageDependenciesRequiredMessage nodePackageDependenciesRequiredMessage)
        {
            var nugetPackagesWithFiles = new List<NugetPackageWithFiles>();
            var advertisedNugetPackages = getAdvertisedNugetPackages().ToArray();

            foreach ( var package in nodePackageDependenciesRequiredMessage.PackageDependencies )
            {
                var matchedPackage = advertisedNugetPackages.FirstOrDefault(p => 
                    package != null && string.Equals(p.PackageName, package.PackageName, StringComparison.OrdinalIgnoreCase) && string.Equals(p.PackageVersion, package.PackageVersion, StringComparison.OrdinalIgnoreCase));

                if ( matchedPackage == null )
                {
                    ServiceLocator.Get<IErrorHandler>().LogError( "An attempt was made by a grid node to request a NuGet package outside the advertised snapshot" );
                    continue;
                }

                Logger.LogLine(LogVerbosity.Verbose, "Server node " + Description.Id + " has requested package: " + matchedPackage);

                DirectoryPath installPath;
                List<FilePath> nugetPackageFiles;

                // The install path comes back through the out parameter, and its Exists result
                // decides whether any files are listed.
                var installPathFound = UserNugetPackageDependency.GetFromCache(matchedPackage.PackageName, matchedPackage.PackageVersion, out installPath).Exists;

                if (installPathFound)
                {
                    // Only files actually inside the install folder are kept. These files become
                    // the full set that later download requests for this package can draw on.
                    nugetPackageFiles = installPath.GetAllFiles(null).Where(f => f.IsContainedInDirectory(installPath)).ToList();
                    foreach (var nugetPackageFile in nugetPackageFiles)
                        Logger.LogLine(LogVerbosity.Verbose, "Package file identified: " + nugetPackageFile);
                }
                else
                {
                    nugetPackageFiles = new List<FilePath>();
                    Logger.LogLine(LogVerbosity.Verbose, "Requested package '" + package + "' was not found in the local package cache.  Sending no files to server");
                }

                nugetPackagesWithFiles.Add( new NugetPackageWithFiles( matchedPackage, nugetPackageFiles ));
                // A repeat request for the same package replaces its earlier file set.
                _knownNugetPackageFiles[matchedPackage] = nugetPackageFiles.ToHashSet();
            }

            _client.SendMessage( new ClientNugetPackageFilesMessage( nugetPackagesWithFiles ) );
        }

        /// <summary>
        /// Before SendSnapshot there is nothing to advertise. After it, the result is the NuGet
        /// dependencies of every snapshot component still recorded as present on the node. A
        /// package shared by several components appears once per component.
        /// </summary>
        private IEnumerable<UserNugetPackageDependency> getAdvertisedNugetPackages()
        {
            if (!_snapshotSent)
                return Enumerable.Empty<UserNugetPackageDependency>();

            return ServiceLocator.Get<ISnapshot>()
                .SnapshotComponents.Where( c => _componentsExistingOnNode.Contains( c.UniqueName ) )
                .SelectMany( c => c.UserNugetPackageDependencies );
        }

        /// <summary>
        /// Replaces any activity with the same id, then inserts the update so the ids stay in
        /// ascending order. For example, with ids -1, 2 and 5, an update for 3 passes -1 and 2,
        /// stops at 5 at index 2, and gives -1, 2, 3, 5.
        /// </summary>
        private void updateNodeActivity( NodeMessage message )
        {
            var updateMessage = (NodeActivityUpdatedMessage) message;
            Activities.RemoveAll( a => a.Id == updateMessage.ActivityId );

            var insertionIndex = 0;
            while ( insertionIndex < Activities.Count && Activities[insertionIndex].Id < updateMessage.ActivityId )
                insertionIndex += 1;

            Activities.Insert( insertionIndex, new ClientNodeActivity( updateMessage.ActivityId, updateMessage.ActivityName, updateMessage.ProgressNote, updateMessage.ApplicableClient, updateMessage.IsBackgroundActivity ) );
        }

        /// <summary>
        /// First step of a transfer. The new requests are added to the lists, and a path-to-size
        /// map covering all requests still outstanding, not only this message's, is sent back. The
        /// lists are left as they are until the download request arrives.
        /// </summary>
        private void handleRequestForData( NodeSnapshotDataRequestMessage message )
        {
            _requestedComponentMemberIds.AddRange( message.RequestedMembers );
            _requestedReferencedAssemblies.AddRange( message.RequestedAssemblies );
            _requestedSnapshotMembers.AddRange( message.RequestedSnapshotMembers );
            _requestedNugetPackageFiles.AddRange(message.NugetFileDependencies );

            // The map is keyed by path, so duplicate requests collapse into one entry. The
            // capacity is only a sizing hint.
            var files = new Dictionary<FilePath, long>(_requestedComponentMemberIds.Count + _requestedReferencedAssemblies.Count + _requestedSnapshotMembers.Count + _requestedNugetPackageFiles.Count);
            var snapshot = ServiceLocator.Get<ISnapshot>();

            foreach ( var snapshotComponentMember in snapshot.GetMembersForMemberIds( _requestedComponentMemberIds.ToHashSet() ) )
            {
                // A member with no in-memory content and no file on disk is described as 0 bytes.
                // A member with a file but no content uses the file size. In-memory content uses
                // the length of its encoded bytes.
                if (snapshotComponentMember.Content == null && ! snapshotComponentMember.FilePath.Exists())
                {
                    files[ snapshotComponentMember.FilePath ] = 0;
                }
                else if ( snapshotComponentMember.Content == null )
                {
                    files[ snapshotComponentMember.FilePath ] = snapshotComponentMember.FilePath.GetSize();
                }
                else
                {
                    files[ snapshotComponentMember.FilePath ] = snapshotComponentMember.TextEncoding.ContentEncoding.GetBytes( snapshotComponentMember.Content ).LongLength;
                }
            }

            // Requested paths are checked against the snapshot's member files and the assembly
            // references of its components. Paths in neither set get no size entry here, and they
            // are logged as errors during the download step.
            var fileMembers = snapshot.Members.Select( m => m.FilePath ).ToHashSet();
            var assemblyFiles = snapshot.SnapshotComponents.SelectMany( s => s.AssemblyReferences ).Select( a => a.File.Path).ToHashSet();

            var requestedFiles = _requestedSnapshotMembers.Where( fileMembers.Contains )
                .Concat( _requestedReferencedAssemblies.Where( assemblyFiles.Contains ) );

            foreach ( var file in requestedFiles )
                if ( file.Exists() )
                    files[file] = file.GetSize();
                else
                    files[file] = 0;

            _client.SendMessage( new ClientSnapshotDataDescriptionMessage( files ) );
        }


        /// <summary>
        /// Second step of a transfer, run when the node asks for the download. Every outstanding
        /// request is answered. Snapshot members, assemblies and NuGet files are first checked
        /// against the sets known from the snapshot or the package scan, and each out-of-set
        /// request is logged as an error. Data messages are queued until the snapshot is loaded;
        /// "no data" replies go out at once.
        /// </summary>
        private void sendRequestedData()
        {
            var requestedComponentMemberIds = _requestedComponentMemberIds.ToHashSet();
            var snapshot = ServiceLocator.Get<ISnapshot>();

            var fileMembers = snapshot.Members.Select( m => m.FilePath ).ToHashSet();
            var assemblyFiles = snapshot.SnapshotComponents.SelectMany( s => s.AssemblyReferences ).Select( a => a.File.Path).ToHashSet();

            // Members are looked up by the ids gathered across all data requests since the last
            // download.
            foreach ( var snapshotComponentMember in snapshot.GetMembersForMemberIds( _requestedComponentMemberIds.ToHashSet() ) )
            {
                if ( !requestedComponentMemberIds.Contains( snapshotComponentMember.Id ) )
                    continue;

                sendFileDataMessageForComponentMember( snapshotComponentMember, snapshot.Version );

            }

            foreach ( var requestedFilePath in _requestedSnapshotMembers )
            {
                if (fileMembers.Contains( requestedFilePath ))
                    sendFileDataMessageForSnapshotMember( requestedFilePath, snapshot.Version );
                else
                    ServiceLocator.Get<IErrorHandler>().LogError( "An attempt was made by a grid node to request a snapshot member from outside the known set of files (" + requestedFilePath + ")" );
            }

            foreach ( var requestedAssembly in _requestedReferencedAssemblies )
            {
                if ( assemblyFiles.Contains( requestedAssembly ) )
                    sendReferencedAssembly( requestedAssembly, snapshot.Version, null );
                else
                    ServiceLocator.Get<IErrorHandler>().LogError( "An attempt was made by a grid node to request an assembly reference file from outside the known set of files (" + requestedAssembly + ")" );
            }

            // The allowed NuGet files are the union of the file sets recorded by
            // sendDataForNugetPackages, for packages that are still advertised and have been
            // scanned.
            var requestedNugetFiles = getAdvertisedNugetPackages().Where(_knownNugetPackageFiles.ContainsKey).SelectMany(p => _knownNugetPackageFiles[p]).ToHashSet();
            foreach (var requestedNugetPackageFile in _requestedNugetPackageFiles)
            {
                if (requestedNugetFiles.Contains(requestedNugetPackageFile))
                    sendNugetPackageFile(requestedNugetPackageFile);
                else
                    ServiceLocator.Get<IErrorHandler>().LogError("An attempt was made by a grid node to request a nuget package file from outside the known set of files (" + requestedNugetPackageFile + ")");
            }

            var totalFilesSent = _requestedComponentMemberIds.Count + _requestedReferencedAssemblies.Count + _requestedSnapshotMembers.Count +_requestedNugetPackageFiles.Count;
            Logger.LogLine( "All " + totalFilesSent + " requested files have been transferred to " + _address );

            // All four lists are emptied, so the next data request starts from nothing.
            _requestedComponentMemberIds.Clear();
            _requestedReferencedAssemblies.Clear();
            _requestedSnapshotMembers.Clear();
            _requestedNugetPackageFiles.Clear();
        }

        /// <summary>
        /// Applies the node's result to the matching tracked task. Perf data has its times aligned
        /// and its gaps filled as network overhead, then it is merged into the task's tracker. The
        /// task is then marked off the grid and removed from tracking, and the type-specific
        /// completion handler runs. Finally the kill subscription is removed and TaskProcessedEvent
        /// is published.
        /// </summary>
        private void handleWorkCompletion( NodeWorkCompletedMessage workCompletedMessage )
        {
            var remoteTask = _tasksBeingProcessedByNode.FirstOrDefault(t => workCompletedMessage.TaskId == t.Task.TaskId);
            if (remoteTask == null)
                return; // Task might have been aborted before it completed

            if ( workCompletedMessage.PerfData != null )
            {
                workCompletedMessage.PerfData.EnsureTimesAreAligned();
                workCompletedMessage.PerfData.BackfillActivity( "Overhead from network communication with grid node" );
                remoteTask.Task.PerfTracker.AddTrackedPerfDataToContext( workCompletedMessage.PerfData, null, true );
            }

            // A task that went out of date while the node was processing it goes back to
            // Unprocessed, so the queue runs it again whatever the node reported. Otherwise
            // WasSuccessful chooses between succeeded and failed.
            if ( remoteTask.Task.State == TaskState.BeingProcessedButOutOfDate )
                remoteTask.Task.State = TaskState.Unprocessed;
            else
            {
                remoteTask.Task.State = workCompletedMessage.WasSuccessful ?
                                            TaskState.ProcessingSucceeded :
                                            TaskState.ProcessingFailed;
            }

            remoteTask.Task.LoggedText.Append( workCompletedMessage.LoggedText );
            remoteTask.Task.ProcessingTime = workCompletedMessage.ProcessingTime;

            ServiceLocator.Get<IProcessingQueue>().MarkTaskAsNoLongerExecutingOnGrid( remoteTask.Task );
            _tasksBeingProcessedByNode.Remove( remoteTask );

            Logger.LogLine(LogVerbosity.Debug, "Grid node {0} reports task completed: {1}", _address,  remoteTask.Task);

            if ( workCompletedMessage is NodeBuildCompletedMessage )
                handleBuildCompletion( (NodeBuildCompletedMessage)workCompletedMessage, remoteTask );

            else if ( workCompletedMessage is NodeAnalysisCompletedMessage )
                handleAnalysisCompletion( (NodeAnalysisCompletedMessage)workCompletedMessage, remoteTask );

            else if ( workCompletedMessage is NodeTestRunCompletedMessage )
                handleTestRunCompletion( (NodeTestRunCompletedMessage)workCompletedMessage, remoteTask );

            EventRouter.UnsubscribeFrom<KillTaskRequestedEvent>( killTaskRequested, remoteTask.Task.TaskId );
            // The published success flag is the node's WasSuccessful value, even when the state
            // was reset to Unprocessed above.
            EventRouter.Publish( new TaskProcessedEvent( remoteTask.Task, workCompletedMessage.WasSuccessful ) );
        }


        /// <summary>
        /// A failed build from the node is given the discovered tests, source line map and class
        /// method data from the component's current local build output, but only when both outputs
        /// exist. The dependency names come from the task environment captured when the task was
        /// sent.
        /// </summary>
        private void handleBuildCompletion( NodeBuildCompletedMessage message, RemotelyExecutingTask remoteTask )
        {
            var task = (LocalBuildTask)remoteTask.Task;

            if ( !message.WasSuccessful && task.TargetComponent.PrimaryBuildOutput != null && message.BuildOutput != null )
            {
                //The node does not have the tests discovered here, so we need to push them back in
                message.BuildOutput.DiscoveredTests = task.TargetComponent.PrimaryBuildOutput.DiscoveredTests;
                message.BuildOutput.SourceLineMap = task.TargetComponent.PrimaryBuildOutput.SourceLineMap;
                message.BuildOutput.ClassMethodData = task.TargetComponent.PrimaryBuildOutput.ClassMethodData;
            }

            var receivedInstrumentationStructure = message.BuildOutput?.InstrumentationOutput?.RdiStructure;
            var localInstrumentationStructure = task.TargetComponent?.PrimaryBuildOutput?.InstrumentationOutput?.RdiStructure;

            // The structure is swapped only when both sides have one and both outputs were built
            // from the same snapshot version.
            if (receivedInstrumentationStructure != null && localInstrumentationStructure != null && message.BuildOutput.SnapshotVersion == task.TargetComponent.PrimaryBuildOutput.SnapshotVersion )
            {
                // Since we're running the same code, we can reuse the same structures from the local run as we
                // won't be able to expand the recevied structure anyway
                message.BuildOutput.InstrumentationOutput.RdiStructure = localInstrumentationStructure;
            }

            ServiceLocator.Get<TaskCompletionHandler>().HandleBuildCompleted(
                task.TargetComponent,
                remoteTask.ComponentsInTaskEnvironment.AllDependencies.Select( c => c.UniqueName ).ToArray(),
                message.WasSuccessful,
                message.BuildOutput,
                Description.Id,
                task.PerfTracker,
                new StringBuilder() );
        }

        /// <summary>
        /// Hands the node's analysis output to the shared completion handler. The node id is passed
        /// so the handler knows where the analysis ran.
        /// </summary>
        private void handleAnalysisCompletion( NodeAnalysisCompletedMessage message, RemotelyExecutingTask remoteTask )
        {
            var task = (LocalAnalysisTask)remoteTask.Task;

            ServiceLocator.Get<TaskCompletionHandler>().HandleAnalysisCompleted(
                task.TargetComponent,
                remoteTask.ComponentsInTaskEnvironment.AllDependencies.Select(c => c.UniqueName).ToArray(),
                message.WasSuccessful,
                message.AnalysisOutput,
                Description.Id );
        }

        /// <summary>
        /// Passes the node's test output, together with the execution maps and compiled file
        /// versions that came with it, to the shared completion handler. The dependency set is the
        /// one captured when the task was sent.
        /// </summary>
        private void handleTestRunCompletion( NodeTestRunCompletedMessage message, RemotelyExecutingTask remoteTask )
        {
            var task = (LocalTestExecutionTask)remoteTask.Task;

            ServiceLocator.Get<TaskCompletionHandler>().HandleTestExecutionCompleted(
                task.TargetComponent,
                remoteTask.ComponentsInTaskEnvironment.AllDependencies,
                message.SnapshotVersion,
                message.TestOutput,
                message.WorkspaceBasePath,
                message.TestOutput.ComponentTestExecutionMaps,
                message.CompiledFileVersionsById,
                Description.Id,
                task.TaskId,
                message.WasSuccessful,
                task.PerfTracker,
                task.TestGroupsToExecute );
        }

        /// <summary>
        /// Sends file data at once only after the node has loaded its snapshot. Before that, the
        /// message waits in _queuedFileDataMessages.
        /// </summary>
        private void sendOrQueueFileMessage( IClientFileDataMessage message )
        {
            if (_nodeHasLoadedSnapshot)
                _client.SendMessage( message );
            else
                _queuedFileDataMessages.Add( message );
        }

        /// <summary>
        /// A missing file gets an immediate "no data" reply. A readable file sends its path,
        /// version and hash from the hash cache through the queue. A file that exists but cannot be
        /// read is reported as an access error and gets a "no data" reply.
        /// </summary>
        private void sendFileDataMessageForSnapshotMember( FilePath filePath, int snapshotVersion )
        {
            if (!filePath.Exists())
            {
                _client.SendMessage( new ClientSnapshotMemberNoDataMessage( filePath, snapshotVersion ) );
                return;
            }

            if ( filePath.CanOpenWithReadAccess() )
            {
                sendOrQueueFileMessage( new ClientSnapshotMemberDataMessage(
                    filePath,
                    snapshotVersion,
                    ServiceLocator.Get<IHashCache>().GetHashForFile( filePath ) ) );
            }
            else
            {
                if (filePath.Exists())
                    reportFileAccessError( filePath );

                _client.SendMessage( new ClientSnapshotMemberNoDataMessage( filePath, snapshotVersion ) );
            }
        }

        /// <summary>
        /// sendRequestedData passes a null hash, so the hash is read from the hash cache.
        /// SynchroniseReferencedAssemblyUpdate passes the hash it already has. A file that cannot
        /// be read gets a "no data" reply, with an access error reported if it exists.
        /// </summary>
        private void sendReferencedAssembly( FilePath requestedAssembly, int snapshotVersion, Hash hash )
        {
            if ( requestedAssembly.CanOpenWithReadAccess() )
            {
                sendOrQueueFileMessage( new ClientAssemblyDataMessage(
                    requestedAssembly,
                    snapshotVersion,
                    hash ?? ServiceLocator.Get<IHashCache>().GetHashForFile( requestedAssembly ) ) );
            }
            else
            {

                if ( requestedAssembly.Exists() )
                    reportFileAccessError( requestedAssembly );

                _client.SendMessage( new ClientAssemblyNoDataMessage( requestedAssembly, snapshotVersion ) );
            }
        }

        /// <summary>
        /// A readable package file goes through the send-or-queue path. A file that exists but
        /// cannot be read is reported as an access error.
        /// </summary>
        private void sendNugetPackageFile(FilePath nugetPackageFile)
        {
            if (nugetPackageFile.CanOpenWithReadAccess())
            {
                sendOrQueueFileMessage(new ClientNugetFileDataMessage(nugetPackageFile));
            }
            else
            {

                if (nugetPackageFile.Exists())
                    reportFileAccessError(nugetPackageFile);

                _client.SendMessage(new ClientNugetFileDataMessage(nugetPackageFile));
            }
        }

        /// <summary>
        /// There are three cases. If there is neither content nor a file, a "no data" reply is
        /// sent. If there is a file but no content, the member is sent by path if readable;
        /// otherwise an access error is reported against the client-side path and "no data" is
        /// sent. In-memory content is encoded with the member's encoding, preamble included, and
        /// sent. The member's version and hash go with every data message.
        /// </summary>
        private void sendFileDataMessageForComponentMember( SnapshotComponentMember member, int snapshotVersion )
        {
            if (member.Content == null && !member.FilePath.Exists())
            {
                _client.SendMessage( new ClientComponentMemberNoDataMessage( member.Id, member.Version, snapshotVersion ) );
            }
            else if ( member.Content == null )
            {
                if ( member.FilePath.CanOpenWithReadAccess() )
                {
                    sendOrQueueFileMessage( new ClientComponentMemberDataMessage(
                        member.Id,
                        member.FilePath,
                        member.Version,
                        snapshotVersion,
                        member.Hash ) );
                }
                else
                {
                    if ( member.FilePathOnClient.Exists() )
                        reportFileAccessError( member.FilePathOnClient );

                    _client.SendMessage( new ClientComponentMemberNoDataMessage( member.Id, member.Version, snapshotVersion ) );
                }
            }
            else
            {
                sendOrQueueFileMessage( new ClientComponentMemberDataMessage(
                    member.Id,
                    member.Content.GetBytesWithPreamble( member.TextEncoding.ContentEncoding ),
                    member.TextEncoding,
                    member.Version,
                    snapshotVersion,
                    member.Hash ) );
            }
        }

        /// <summary>
        /// Does nothing without a description, because both messages name the node by
        /// Description.Id. The detailed message lists any locking processes as "name (PID = id)"
        /// joined by commas; when no locks are found, it suggests checking for an exclusive lock.
        /// The error goes to the global error manager.
        /// </summary>
        private void reportFileAccessError( FilePath file )
        {
            if ( Description == null )
                return;

            var locks = file.GetProcessesLockingThisFile();
            var shortMessage = "File '" + file.GetFileName() + "' could not be opened and uploaded to remote server '" + Description.Id + "'";
            string longMessage;

            if ( locks == null || locks.Count == 0 )
            {
                longMessage = "NCrunch was unable to open the file at '" + file + "' for upload to the remote server '" + Description.Id + "'\r\n" +
                              "Check that the file is not exclusively locked by another process.\r\n\r\n" +
                              "The file will not be copied to the remote server.  Any builds or tests executed on the remote server that depend on this file will likely fail to run correctly.\r\n\r\n" +
                              "You must reset the NCrunch engine or reconnect to the remote server if you wish to attempt to re-upload the file.";
            }
            else
            {
                longMessage = "NCrunch was unable to open the file at '" + file + "' for upload to the remote server '" + Description.Id + "'\r\n" +
                              "This file is locked by the following processes: " + locks.Select( l => l.ProcessName + " (PID = " + l.Id + ")" ).JoinAsStrings( ", " ) + "\r\n\r\n" +
                              "The file will not be copied to the remote server.  Any builds or tests executed on the remote server that depend on this file will likely fail to run correctly.\r\n\r\n" +
                              "You must reset the NCrunch engine or reconnect to the remote server if you wish to attempt to re-upload the file.";
            }

            var errorManager = ServiceLocator.Get<GlobalErrorManager>();
            errorManager.AddError( new GlobalError( shortMessage, longMessage, true ) );
        }

        /// <summary>
        /// Hands out work for one lane of the node. The request is refused with the out-of-date
        /// flag when the local snapshot is newer than the node's: local 12 against node 11 is
        /// refused, while node 12 or 13 goes ahead. Tasks are then fetched while workers remain.
        /// Any fetched tasks are tracked, sent in one work response, and subscribed for kill
        /// requests.
        /// </summary>
        private void tryToSupplyWorkForNode( 
            ResourceUsageStamp resourcesInUseByNode, 
            int currentSnapshotVersionOnNode, 
            int laneId,
            int numberOfWorkersAvailableOnNodeLane, 
            long syncId,
            Guid plannedTaskId)
        {
            var localSnapshotVersion = ServiceLocator.Get<ISnapshot>().Version;
            if ( localSnapshotVersion > currentSnapshotVersionOnNode )
            {
                Logger.LogLine( "Rejecting node's request for work because the node's snapshot version is out of date ({0} < {1})", currentSnapshotVersionOnNode, localSnapshotVersion );

                sendNoWorkResponseMessage( true, syncId );
                return;
            }

            var tasks = new List<LocalProcessingTask>();
            // Each fetched task adds its resources to the node's usage and takes its thread count
            // from the free workers. For example, with 4 workers, a 1-thread task leaves 3 and a
            // 2-thread task leaves 1. The loop ends when the count reaches zero or below, or when
            // the queue returns nothing.
            while ( numberOfWorkersAvailableOnNodeLane > 0 )
            {
                var taskFetchResult = ServiceLocator.Get<IProcessingQueue>().FetchTaskForGridProcessing(
                    new GridNodeLane( Description.Id, laneId ), 
                    resourcesInUseByNode, 
                    Description.Capabilities, 
                    _testFilter,
                    Description.MaxThreadsPerLane[laneId],
                    numberOfWorkersAvailableOnNodeLane);

                if ( taskFetchResult.IsNull )
                    break;

                // A planned-only result is not added to tasks. The node is told which task is
                // planned for the lane and how many threads it needs, and fetching stops.
                if ( taskFetchResult.PlannedExecutionOnly )
                {
                    Logger.LogLine( "Work request for node " + Description.Id + " resulted in allocation of a planned multithreaded task: " + taskFetchResult.Task );
                    _client.SendMessage( new ClientPlannedTaskAssignedMessage( taskFetchResult.Task.TaskId, laneId, taskFetchResult.Task.ThreadCount ) );
                    break;
                }

                tasks.Add( taskFetchResult.Task );

                resourcesInUseByNode = taskFetchResult.Task.ResourcesUsed.MergeWith( resourcesInUseByNode );
                numberOfWorkersAvailableOnNodeLane -= (int)taskFetchResult.Task.ThreadCount;

            }

            // If the node was holding a plan for a task that this request did not hand out, the
            // node is told the plan has been reassigned.
            if ( plannedTaskId != Guid.Empty && !tasks.Any( t => t.TaskId == plannedTaskId ) )
            {
                Logger.LogLine(
                    "Planned task '" + plannedTaskId + "' for node " + _address + " was not provided by the queue.  It is either no longer as important or has been removed.  Task plan is being reassigned.");
                    HandleTaskPlanReassignment( plannedTaskId, laneId );
            }

            // An empty fetch gets a "no work" reply with the out-of-date flag false, which tells
            // it apart from the snapshot refusal above.
            if (tasks.Count == 0)
            {
                Logger.LogLine( "Rejecting node's request for work because no work is available" );
                sendNoWorkResponseMessage( false, syncId );
                return;
            }

            Logger.LogLine( LogVerbosity.Debug, "Sending processing instructions to node {0} for {1} tasks", _address, tasks.Count );

            var tasksBeingSent = new List<RemotelyExecutingTask>(tasks.Count);
            foreach(var task in tasks)
                tasksBeingSent.Add(new RemotelyExecutingTask( task, task.GetComponentsInTaskEnvironment() ) );

            // Tasks are tracked before their instructions are sent, because completion messages
            // look tasks up in this list.
            _tasksBeingProcessedByNode.AddRange(tasksBeingSent);
            ProcessTasks( tasks );

            foreach ( var task in tasks )
                EventRouter.SubscribeTo<KillTaskRequestedEvent>( killTaskRequested, EventSubscriptionThread.CurrentThread, task.TaskId );
        }

        /// <summary>
        /// Forwards the kill to the node. For a tracked test task, the killed test ids are also
        /// published locally. The task stays tracked until the node reports it complete.
        /// </summary>
        private void killTaskRequested( KillTaskRequestedEvent e )
        {
            _client.SendMessage( new ClientKillTaskRequestedMessage( e.TaskId ) );
            var testTask = _tasksBeingProcessedByNode.Select( t => t.Task ).FirstOrDefault( t => t.TaskId == e.TaskId ) as LocalTestExecutionTask;
            if (testTask != null)
                EventRouter.Publish( new TestTaskKilledEvent( testTask.TestIdsToExecute.ToArray() ) );
        }

        private void sendNoWorkResponseMessage( bool isRequestingSnapshotOutOfDate, long syncId )
        {
            _client.SendMessage( new ClientNoWorkResponseMessage( isRequestingSnapshotOutOfDate, syncId ) );
        }

        public SelectorNode TestFilter
        {
            get { return _testFilter; }
        }

        /// <summary>
        /// Builds one work response holding build, analysis and test instructions, plus the custom
        /// environment variables and the current UTC time. Each prepare call also tells the local
        /// handlers that the task has started. ToArray runs those calls here, in type order, before
        /// anything is sent.
        /// </summary>
        public void ProcessTasks( IList<LocalProcessingTask> tasks )
        {
            var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;

            var message = new ClientWorkResponseMessage(
                tasks.Where( t => t is LocalBuildTask ).Select( t => prepareNodeBuildInstructionForLocalTask( t as LocalBuildTask, snapshotVersion ) ).ToArray(),
                tasks.Where( t => t is LocalAnalysisTask ).Select(t => prepareNodeAnalysisInstructionForLocalTask(t, snapshotVersion)).ToArray(),
                tasks.Where( t => t is LocalTestExecutionTask ).Select( t => prepareNodeTestInstructionForLocalTask( t, snapshotVersion ) ).ToArray(),
                ServiceLocator.Get<ClientSettings>().CustomEnvironmentVariables.Get(),
                CurrentDate.UtcNow);

            _client.SendMessage( message );
        }

        /// <summary>
        /// Marks the build as started for this snapshot version and node before returning the
        /// instruction. The current log verbosity goes to the node with the instruction.
        /// </summary>
        private NodeBuildInstruction prepareNodeBuildInstructionForLocalTask( LocalBuildTask localTask, int snapshotVersion )
        {
            ServiceLocator.Get<TaskCompletionHandler>().HandleBuildStarted( localTask.TargetComponent, snapshotVersion, localTask.GridNodeToExecuteOn );
            return new NodeBuildInstruction(
                localTask.TaskId,
                localTask.LaneId, 
                localTask.TargetComponent.UniqueName, 
                localTask.ResourcesUsed,
                localTask.ExtractCoverageReportStructure,
                ServiceLocator.Get<CoreSettings>().LogVerbosity.Get() );
        }

        /// <summary>
        /// Same pattern as the build instruction, without the coverage flag.
        /// </summary>
        private NodeTaskInstruction prepareNodeAnalysisInstructionForLocalTask( LocalProcessingTask localTask, int snapshotVersion )
        {
            ServiceLocator.Get<TaskCompletionHandler>().HandleAnalysisStarted( localTask.TargetComponent, snapshotVersion, localTask.GridNodeToExecuteOn );
            return new NodeTaskInstruction(
                localTask.TaskId,
                localTask.LaneId,
                localTask.TargetComponent.UniqueName,
                localTask.ResourcesUsed,
                ServiceLocator.Get<CoreSettings>().LogVerbosity.Get() );
        }

        /// <summary>
        /// Gathers class method data, mapping data and RDI structures for every component in the
        /// target's flattened dependency set, and stores them under the task id before the run
        /// starts. Every dependency must have a primary build output. ToDictionary throws on a
        /// repeated unique name or mapping id.
        /// </summary>
        private NodeRunTestsInstruction prepareNodeTestInstructionForLocalTask( LocalProcessingTask localTask, int snapshotVersion )
        {
            var remoteTask = (LocalTestExecutionTask)localTask;
            var allSnapshotComponents = localTask.TargetComponent.GetFlattenedDependencies().AllDependencies;
            var componentClassMethodDatasByUniqueName = allSnapshotComponents.ToDictionary( c => c.UniqueName, c => c.PrimaryBuildOutput.ClassMethodData );
            var componentInstrumentationDataByComponentId = allSnapshotComponents.ToDictionary( c => c.MappingId, c => new ComponentMappingData( c.PrimaryBuildOutput.SourceLineMap, c.PrimaryBuildOutput.InstrumentationOutput ) );
            // Item counts are worked out from the mapping data gathered just above, so the node
            // receives counts and not the full maps.
            var componentMappingCountsByComponentId = allSnapshotComponents.ToDictionary( c => c.MappingId, c => new MappingItemCounts( componentInstrumentationDataByComponentId[c.MappingId] ) );
            var rdiStructuresByComponentUniqueNames = allSnapshotComponents.ToDictionary( c=> c.UniqueName, c => c.PrimaryBuildOutput.InstrumentationOutput?.RdiStructure);

            ServiceLocator.Get<TestExecutionTaskStateRetainer>().StoreStateForTestTask( remoteTask.TaskId, new TestTaskRetainedState(componentClassMethodDatasByUniqueName, componentInstrumentationDataByComponentId, rdiStructuresByComponentUniqueNames) );

            EventRouter.Publish( new TestExecutionStartedEvent(
                localTask.TargetComponent,
                remoteTask.TestIdsToExecute.ToArray(),
                snapshotVersion,
                Description.Id,
                remoteTask.TaskId ) );

            var modelDataStore = ServiceLocator.Get<IModelDataStore>();
            // Tests that are no longer in the model store are left out, so a group can reach the
            // node with fewer tests than the task lists.
            var tests = remoteTask.TestGroupsToExecute
                .SelectMany(testGroup => testGroup.Tests)
                .Where(t => modelDataStore.GetTest(t.TestName) != null)
                .Select(t => t.CreatePendingTest())
                .ToArray();

            return new NodeRunTestsInstruction(
                localTask.TaskId,
                localTask.LaneId,
                localTask.TargetComponent.UniqueName,
                tests,
                remoteTask.NewProcessTag,
                remoteTask.ContainsHighPriorityTests,
                remoteTask.TestFrameworkName,
                localTask.ResourcesUsed,
                componentMappingCountsByComponentId,
                ServiceLocator.Get<CoreSettings>().LogVerbosity.Get(),
                localTask.ThreadCount);
        }

        /// <summary>
        /// Sends the whole snapshot together with an identifier built from the solution path, the
        /// persistent snapshot id, the known package cache folders and the current Windows user
        /// name. The cast needs the registered ISnapshot to be the concrete Snapshot type.
        /// Afterwards every snapshot component is recorded as present on the node, and the
        /// synchronise calls start to take effect.
        /// </summary>
        public void SendSnapshot()
        {
            var snapshot = ServiceLocator.Get<ISnapshot>();
            var message = new ClientSnapshotMessage(
                (Snapshot)snapshot,
                new NodeUsageIdentifier(snapshot.SolutionFilePath),
                ServiceLocator.Get<IModelDataStore>().SnapshotPersistentId,
                UserNugetPackageDependency.GetKnownPackageCacheDirectories(),
                WindowsIdentity.GetCurrent().Name);

            _client.SendMessage( message );
            _snapshotSent = true;

            foreach ( var component in snapshot.SnapshotComponents )
                _componentsExistingOnNode.Add( component.UniqueName );
        }

        /// <summary>
        /// Ignored until SendSnapshot has run. After that, it uses the same three-case send as the
        /// download step.
        /// </summary>
        public void SynchroniseComponentMemberUpdate( SnapshotComponentMember member, int snapshotVersion )
        {
            if ( !_snapshotSent )
                return;

            sendFileDataMessageForComponentMember( member, snapshotVersion );
        }

        public int GetNumberOfGridTasksInProgress()
        {
            return _tasksBeingProcessedByNode.Count;
        }

        /// <summary>
        /// Ignored until SendSnapshot has run. The hash passed in is used as is, and the cache is
        /// not read.
        /// </summary>
        public void SynchroniseReferencedAssemblyUpdate( FilePath referenceFilePath, int snapshotVersion, Hash hash )
        {
            if ( !_snapshotSent )
                return;

            sendReferencedAssembly( referenceFilePath, snapshotVersion, hash );
        }

        /// <summary>
        /// Sends an add only once per unique name. A second add for a name already recorded does
        /// nothing.
        /// </summary>
        public void AddComponent( SnapshotComponent newComponent, int snapshotVersion )
        {
            if ( !_snapshotSent || _componentsExistingOnNode.Contains( newComponent.UniqueName ) )
                return;

            _client.SendMessage( new ClientComponentAddedMessage( newComponent, snapshotVersion ) );
            _componentsExistingOnNode.Add( newComponent.UniqueName );
        }

        /// <summary>
        /// Sends a remove only for names recorded as present. Removing the name also stops that
        /// component's NuGet packages from counting as advertised.
        /// </summary>
        public void RemoveComponent( ComponentUniqueName uniqueName, int snapshotVersion )
        {
            if ( !_snapshotSent || !_componentsExistingOnNode.Contains( uniqueName ) )
                return;

            _client.SendMessage( new ClientComponentRemovedMessage( uniqueName, snapshotVersion ));
            _componentsExistingOnNode.Remove( uniqueName );
        }

        public long NumberOfNetworkMessagesSent
        {
            get { return _client.NumberOfNetworkMessagesSent; }
        }

        public DateTime LastMessageReceivedTime
        {
            get { return _client.LastMessageReceivedTime; }
        }

        public AppliedGridServerReference ServerReference
        {
            get { return _serverReference; }
        }

        /// <summary>
        /// Each readable changed file is sent or queued with the current snapshot version and its
        /// cached hash. A file that exists but cannot be read is reported as an access error. A
        /// file that no longer exists is skipped without any message.
        /// </summary>
        public void SendAdditionalFilesToInclude( FilePath[] changedFiles )
        {
            var version = ServiceLocator.Get<ISnapshot>().Version;
            foreach ( var filePath in changedFiles )
            {
                if ( filePath.CanOpenWithReadAccess() )
                    sendOrQueueFileMessage( new ClientUpdatedSnapshotMemberDataMessage(
                        filePath,
                        version,
                        ServiceLocator.Get<IHashCache>().GetHashForFile( filePath ) ) );
                else if ( filePath.Exists() )
                    reportFileAccessError( filePath );
            }
        }

        /// <summary>
        /// Deletion notices are sent at once with the current snapshot version, even before the
        /// node has loaded its snapshot.
        /// </summary>
        public void DeleteAdditionalFilesToInclude( FilePath[] deletedFiles )
        {
            var version = ServiceLocator.Get<ISnapshot>().Version;
            foreach ( var filePath in deletedFiles )
                _client.SendMessage( new ClientSnapshotMemberDataRemovedMessage( filePath, version ) );
        }

        /// <summary>
        /// These three handlers are active only while a description is held, and each forwards its
        /// request to the node.
        /// </summary>
        private void testStorageCleanupRequested( RdiGridTestStorageCleanupRequestedEvent e )
        {
            _client.SendMessage( new ClientRdiTestStorageCleanupRequestedMessage(e.TestStorageId) );
        }

        private void rdiStorageInspectionRefreshRequested( RdiStorageInspectionRefreshRequestedEvent e )
        {
            _client.SendMessage( new ClientRdiStorageInspectionRefreshRequestedMessage() );
        }

        private void rdiStorageDeleteRequestedEvent( RdiStorageDeleteRequestedEvent e )
        {
            _client.SendMessage( new ClientRdiStorageDeleteRequestedMessage(e.StoragePath) );
        }

        public void RequestCancelled( Guid requestId )
        {
            _client.SendMessage( new ClientRequestCancelledMessage( requestId )  );
        }

        /// <summary>
        /// Called from tryToSupplyWorkForNode when a planned task was not handed out, and also open
        /// to outside callers.
        /// </summary>
        public void HandleTaskPlanReassignment( Guid taskId, int laneId )
        {
            _client.SendMessage( new ClientPlannedTaskReassignedMessage(taskId, laneId) );
        }
    }
}
