/*
 * Stands for one remote grid node on the client side: it owns the network connection to that node,
 * turns the node's messages into local task states, published events and file uploads, and
 * forwards local requests back to the node. A node becomes active in stages: Connect opens the
 * socket, the connected event moves it to negotiating, and ProcessNodeDescription makes it active;
 * the disconnected event clears the description again. The snapshot goes over in a set order:
 * SendSnapshot sends the full snapshot first, then a data request from the node records and sizes
 * the wanted files, and a later download request sends them. File data is queued until the node
 * reports it has loaded the snapshot. Work is pulled from the processing queue when the node asks
 * for it, and each task is tracked in _tasksBeingProcessedByNode until a completion message
 * arrives or AbortProcessing returns it to the queue.
 */
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Processing;
using nCrunch.Client.TestPipeline;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Hashing;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Processing;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using Newtonsoft.Json;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;

namespace nCrunch.Client.Grid
{
	public class ClientNode
	{
		/// <summary>
		/// Also the key for the address-scoped event subscriptions made in the constructor and
		/// ProcessNodeDescription, so only events for this node reach these handlers.
		/// </summary>
		private readonly GridAddress _address;
		private readonly INetworkClient _client;
		/// <summary>
		/// Tasks handed to the node and not yet finished: added in tryToSupplyWorkForNode, removed
		/// in handleWorkCompletion, and emptied by AbortProcessing.
		/// </summary>
		private readonly List<RemotelyExecutingTask> _tasksBeingProcessedByNode = new List<RemotelyExecutingTask>();
		/// <summary>
		/// Components the node should already hold. SendSnapshot fills it, and AddComponent and
		/// RemoveComponent keep it in step, so each add or remove reaches the node once.
		/// </summary>
		private readonly HashSet<ComponentUniqueName> _componentsExistingOnNode = new HashSet<ComponentUniqueName>();
		/// <summary>
		/// Until SendSnapshot has run, the synchronise, add and remove methods drop their updates,
		/// because the full snapshot sent later will include them.
		/// </summary>
		private bool _snapshotSent;
		/// <summary>
		/// Requested items pile up here from one or more data requests. sendRequestedData sends
		/// them and clears all four lists, so any request that arrives before a download merges
		/// with the earlier ones.
		/// </summary>
		private List<MemberId> _requestedComponentMemberIds = new List<MemberId>();
		private List<FilePath> _requestedReferencedAssemblies = new List<FilePath>();
		private List<FilePath> _requestedSnapshotMembers = new List<FilePath>();
		private List<FilePath> _requestedNugetPackageFiles = new List<FilePath>();
		/// <summary>
		/// Every NuGet package file this client has offered to the node in
		/// sendDataForNugetPackages. sendRequestedData only uploads package files that appear in
		/// this set.
		/// </summary>
		private HashSet<FilePath> _knownNugetPackageFiles = new HashSet<FilePath>();
		/// <summary>
		/// Set by NodeSnapshotLoadedMessage. From then on sendOrQueueFileMessage sends file data at
		/// once instead of adding it to _queuedFileDataMessages.
		/// </summary>
		private bool _nodeHasLoadedSnapshot;
		private List<IClientFileDataMessage> _queuedFileDataMessages = new List<IClientFileDataMessage>();
		private readonly AppliedGridServerReference _serverReference;
		/// <summary>
		/// Parsed from the node description and passed to the processing queue, which uses it when
		/// choosing tasks for this node.
		/// </summary>
		private SelectorNode _testFilter;
		/// <summary>
		/// Stops Connect from opening a second connection while one is open or pending. The
		/// disconnected handler clears it.
		/// </summary>
		private bool _socketOpen;

		public delegate void OnDisconnectDelegate(ClientNode node, string failureMessage);

		/// <summary>
		/// Called before the disconnect handler resets any state, so a handler still sees
		/// Description and IsConnecting as they were.
		/// </summary>
		public OnDisconnectDelegate OnDisconnect;

		/// <summary>
		/// Access key and security must be set on the network client before Connect is called.
		/// Every subscription made here is keyed by the node address and is undone in CleanUp.
		/// </summary>
		public ClientNode(AppliedGridServerReference serverReference)
		{
			_serverReference = serverReference;
			_address = serverReference.Address;
			_client = ServiceLocator.Get<INetworkClient>();
			_client.SetAccessKey(serverReference.AccessKey);
			_client.SetSecurity(serverReference.UseEncryption, serverReference.PublicKeyHash);

			Activities = new List<ClientNodeActivity>();
			Errors = new List<CapturedError>();
			// A node that has never connected reports the time it was created as its last
			// disconnection.
			LastDisconnected = CurrentDate.UtcNow;

			EventRouter.SubscribeTo<RemoteServerErrorEvent>(remoteServerError, EventSubscriptionThread.Current, _address);
			EventRouter.SubscribeTo<GridNodeErrorsClearedEvent>(gridNodeErrorsCleared, EventSubscriptionThread.Current, _address);
			EventRouter.SubscribeTo<GridNodeRestartRequestedEvent>(restartRequested, EventSubscriptionThread.Current, _address);
			EventRouter.SubscribeTo<NetworkClientConnectedEvent>(connected, EventSubscriptionThread.Current, _address);
			EventRouter.SubscribeTo<NetworkClientDisconnectedEvent>(disconnected, EventSubscriptionThread.Current, _address);
		}

		/// <summary>
		/// Returns -1 only when no network client was obtained.
		/// </summary>
		public int SocketId
		{
			get
			{
				if (_client != null)
					return _client.SocketId;

				return -1;
			}
		}

		/// <summary>
		/// Several sockets can share this address across reconnects, so an event from any other
		/// socket is ignored.
		/// </summary>
		private void connected(NetworkClientConnectedEvent e)
		{
			if (e.SocketId != _client.SocketId)
				return;

			Status = "Negotiating";
			EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
		}

		public DateTime LastDisconnected { get; set; }

		/// <summary>
		/// Tears down the per-connection state, but only for the current socket. Tasks still in
		/// flight are not aborted here; AbortProcessing does that separately.
		/// </summary>
		private void disconnected(NetworkClientDisconnectedEvent e)
		{
			if (e.SocketId != _client.SocketId)
				return;

			if (OnDisconnect != null)
				OnDisconnect(this, e.FailureMessage);

			_socketOpen = false;
			IsConnecting = false;
			// These unsubscribes need Description.Id, which is why they run before Description is
			// set to null below.
			if (Description != null)
			{
				EventRouter.UnsubscribeFrom<RdiGridTestStorageCleanupRequestedEvent>(testStorageCleanupRequested, Description.Id);
				EventRouter.UnsubscribeFrom<RdiStorageInspectionRefreshRequestedEvent>(rdiStorageInspectionRefreshRequested, Address);
				EventRouter.UnsubscribeFrom<RdiStorageDeleteRequestedEvent>(rdiStorageDeleteRequestedEvent, Address);
			}
			// Clearing the description makes IsActive false until a new NodeDescriptionMessage
			// arrives.
			Description = null;
			LastDisconnected = CurrentDate.UtcNow;
		}

		/// <summary>
		/// Undoes every subscription made in the constructor and, if the node is active, those made
		/// in ProcessNodeDescription, then disposes the network client. The node should not be used
		/// afterwards.
		/// </summary>
		public void CleanUp()
		{
			EventRouter.UnsubscribeFrom<RemoteServerErrorEvent>(remoteServerError, _address);
			EventRouter.UnsubscribeFrom<GridNodeErrorsClearedEvent>(gridNodeErrorsCleared, _address);
			EventRouter.UnsubscribeFrom<GridNodeRestartRequestedEvent>(restartRequested, _address);
			EventRouter.UnsubscribeFrom<NetworkClientConnectedEvent>(connected, _address);
			EventRouter.UnsubscribeFrom<NetworkClientDisconnectedEvent>(disconnected, _address);

			if (Description != null)
			{
				EventRouter.UnsubscribeFrom<RdiGridTestStorageCleanupRequestedEvent>(testStorageCleanupRequested, Description.Id);
				EventRouter.UnsubscribeFrom<RdiStorageInspectionRefreshRequestedEvent>(rdiStorageInspectionRefreshRequested, Address);
				EventRouter.UnsubscribeFrom<RdiStorageDeleteRequestedEvent>(rdiStorageDeleteRequestedEvent, Address);
			}

			_client.Dispose();
		}

		public void RequestRdiTestData(RdiTestDataRequest request)
		{
			_client.SendMessage(new ClientRdiTestDataRequestMessage(request));
		}

		public void RequestRdiScopeTables(RdiReadScopeTablesRequest request, Guid correlationId)
		{
			_client.SendMessage(new ClientRdiScopeTablesRequestedMessage(request, correlationId));
		}

		/// <summary>
		/// Each tracked task goes back to the queue through abortTask. abortTask does not change
		/// the list, so the loop is safe, and the list is only cleared once the loop has finished.
		/// </summary>
		public void AbortProcessing()
		{
			foreach (var remotelyExecutingTask in _tasksBeingProcessedByNode)
				abortTask(remotelyExecutingTask.Task);

			_tasksBeingProcessedByNode.Clear();
		}

		/// <summary>
		/// Makes an interrupted task eligible to run again. It logs the reason, resets the state to
		/// Unprocessed, tells the queue the task has left the grid, and drops its kill
		/// subscription.
		/// </summary>
		public void abortTask(LocalProcessingTask task)
		{
			task.LoggedText.AppendLine("\r\nNCrunch failed to complete processing of this task because the grid node responsible for it (" + task.GridNodeToExecuteOn + ") was unexpectedly disconnected.");
			task.State = TaskState.Unprocessed;
			ServiceLocator.Get<IProcessingQueue>().MarkTaskAsNoLongerExecutingOnGrid(task);

			EventRouter.Publish(new TaskAbortedEvent(task));
			EventRouter.UnsubscribeFrom<KillTaskRequestedEvent>(killTaskRequested, task.TaskId);

			// For test tasks the node assignment is cleared after the abort event is published.
			// The build and analysis events below receive whatever node value the task still
			// holds.
			if (task is LocalTestExecutionTask)
			{
				EventRouter.Publish(new TestExecutionAbortedEvent(task.TargetComponent, ((LocalTestExecutionTask)task).TestIdsToExecute.ToArray(), task.TaskId));
				task.GridNodeToExecuteOn = null;
			}

			if (task is LocalBuildTask)
				EventRouter.Publish(new BuildAbortedEvent(task.TargetComponent, task.GridNodeToExecuteOn));

			if (task is LocalAnalysisTask)
				EventRouter.Publish(new AnalysisAbortedEvent(task.TargetComponent, task.GridNodeToExecuteOn));
		}

		/// <summary>
		/// Marks the node as active. Clearing Activities also removes the "Connecting" placeholder
		/// that Connect added.
		/// </summary>
		public void ProcessNodeDescription(NodeDescriptionMessage message)
		{
			Description = message.Description;
			Activities.Clear();

			// A null filter in the description leaves any earlier filter in place.
			if (Description.TestFilter != null)
				_testFilter = SelectorNode.FromString(Description.TestFilter);

			Status = "Initialising";
			EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
			Logger.LogLine(LogVerbosity.Medium, "Connection established with remote grid node at " + _address);

			// The storage-cleanup event is keyed by the node's description id, and the inspection
			// and delete events are keyed by its address. The disconnected handler and CleanUp
			// undo these with the same keys.
			EventRouter.SubscribeTo<RdiGridTestStorageCleanupRequestedEvent>(testStorageCleanupRequested, EventSubscriptionThread.Current, Description.Id);
			EventRouter.SubscribeTo<RdiStorageInspectionRefreshRequestedEvent>(rdiStorageInspectionRefreshRequested, EventSubscriptionThread.Current, Address);
			EventRouter.SubscribeTo<RdiStorageDeleteRequestedEvent>(rdiStorageDeleteRequestedEvent, EventSubscriptionThread.Current, Address);
		}

		/// <summary>
		/// Collects the RDI storage ids of tests whose last run happened on this node, and asks the
		/// node to clean those storages. Nothing is sent when the list is empty. This runs once the
		/// node has loaded a snapshot.
		/// </summary>
		private void cleanUpNodeRdiSnapshotStorage()
		{
			var storageIdsToClean = ServiceLocator.Get<IModelDataStore>().AllTests
				.Where(t => t.HasRun && t.ExecutionOutput.ExecutedOnNode == Description.Id && t.ExecutionOutput.RdiStorageId != null)
				.Select(t => t.ExecutionOutput.RdiStorageId)
				.ToArray();

			if (storageIdsToClean.Any())
				_client.SendMessage(new ClientRdiSnapshotStorageCleanupRequestedMessage(storageIdsToClean));
		}

		/// <summary>
		/// Keeps the error with a UTC timestamp and publishes a status update so listeners refresh
		/// this node's error display.
		/// </summary>
		private void remoteServerError(RemoteServerErrorEvent e)
		{
			Errors.Add(new CapturedError
			{
				Message = e.Error,
				Details = e.Description,
				ReportedAt = DateTime.UtcNow,
				ShowErrorIcon = e.ShowErrorIcon
			});

			EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
		}

		/// <summary>
		/// Does nothing if a connection is already open or pending, or if the node is disabled.
		/// Otherwise it shows a placeholder activity with id -1 and a "Connecting" status before
		/// starting the connection.
		/// </summary>
		public void Connect()
		{
			if (_socketOpen || !IsEnabled)
				return;

			_socketOpen = true;
			IsConnecting = true;

			Activities.Add(new ClientNodeActivity(-1, "Connecting to remote server", string.Empty, null, false));
			Status = "Connecting";
			EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));

			_client.Connect(_address, GridMessage.GridMessageSerializationContract.Clone());
		}

		public bool IsEnabled { get; set; }
		public GridAddress Address => _address;
		public GridNodeDescription Description { get; private set; }
		public bool IsActive => Description != null;
		public bool IsConnecting { get; set; }
		/// <summary>
		/// Becomes true the first time the node asks for work.
		/// </summary>
		public bool IsAvailableForWork { get; private set; }
		public List<CapturedError> Errors { get; private set; }

		/// <summary>
		/// Removes every captured error and publishes a status update so the change is displayed.
		/// </summary>
		private void gridNodeErrorsCleared(GridNodeErrorsClearedEvent e)
		{
			Errors.Clear();
			EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
		}

		public string Status { get; private set; }
		public List<ClientNodeActivity> Activities { get; private set; }

		public void NotifyProcessingQueueUpdated()
		{
			_client.SendMessage(new ClientProcessingQueueUpdatedMessage());
		}

		private void restartRequested(GridNodeRestartRequestedEvent e)
		{
			_client.SendMessage(new ClientNodeRestartRequestMessage());
		}

		/// <summary>
		/// Sends each node message to its handler by its runtime type. Several branches read
		/// Description.Id, so they rely on the node description having been processed before.
		/// </summary>
		public void ProcessMessage(NodeMessage message)
		{
			// Package dependency requests are handled by their own if statement, apart from the
			// else-if chain below.
			if (message is NodePackageDependenciesRequiredMessage nodePackageDependenciesRequiredMessage)
				sendDataForNugetPackages(nodePackageDependenciesRequiredMessage);

			if (message is NodeSnapshotDataRequestMessage)
				handleRequestForData((NodeSnapshotDataRequestMessage)message);
			else if (message is NodeSnapshotDataDownloadRequestMessage)
				sendRequestedData();
			else if (message is NodeWorkRequestMessage)
			{
				IsAvailableForWork = true;
				var workRequestMessage = (NodeWorkRequestMessage)message;
				tryToSupplyWorkForNode(workRequestMessage.ResourcesInUseByNode, workRequestMessage.CurrentSnapshotVersionOnNode, workRequestMessage.LaneId, workRequestMessage.NumberOfThreadsAvailable, workRequestMessage.SyncId, workRequestMessage.PlannedTaskId);
			}
			else if (message is NodeWorkCompletedMessage)
				handleWorkCompletion((NodeWorkCompletedMessage)message);
			else if (message is NodeStatusUpdatedMessage)
			{
				Status = ((NodeStatusUpdatedMessage)message).Status;
				EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
			}
			else if (message is NodeActivityUpdatedMessage)
			{
				updateNodeActivity(message);
				EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
			}
			else if (message is NodeActivityCompletedMessage)
			{
				// Removes every activity whose id matches the one the node reports as finished.
				Activities.RemoveAll(a => a.Id == ((NodeActivityCompletedMessage)message).ActivityId);
				EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
			}
			else if (message is NodeSnapshotLoadedMessage)
			{
				// Queued file data is sent in the order it was queued, and the queue is cleared
				// afterwards. Later file messages go straight out because the flag is now set.
				_nodeHasLoadedSnapshot = true;
				foreach (var fileDataMessage in _queuedFileDataMessages)
					_client.SendMessage((ClientMessage)fileDataMessage);

				_queuedFileDataMessages.Clear();
				cleanUpNodeRdiSnapshotStorage();
			}
			else if (message is NodeTasksStartedForOtherClientsMessage nodeTasksStartedForOtherClientsMessage)
			{
				EventRouter.Publish(new GridNodeTasksStartedForOtherClientsEvent(Description.Id, nodeTasksStartedForOtherClientsMessage.Tasks));
			}
			else if (message is NodeTaskCompletedForOtherClientMessage taskCompletedForOtherClientMessage)
			{
				EventRouter.Publish(new GridNodeTaskCompletedForOtherClientEvent(Description.Id, taskCompletedForOtherClientMessage.TaskId));
			}
			else if (message is NodeRdiScopeFrameProvidedMessage scopeFrameProvidedMessage)
			{
				EventRouter.Publish(new RdiRemoteDataProvidedEvent<ResolvedScopeFrame>(scopeFrameProvidedMessage.Frame, Description.Id, scopeFrameProvidedMessage.CorrelationId));
			}
			else if (message is NodeRdiScopeFrameCountProvidedMessage nodeRdiScopeFrameCountProvidedMessage)
			{
				EventRouter.Publish(new RdiRemoteDataProvidedEvent<RdiResolvedScopeFrameCount>(nodeRdiScopeFrameCountProvidedMessage.FrameCount, Description.Id, nodeRdiScopeFrameCountProvidedMessage.CorrelationId));
			}
			else if (message is NodeRdiScopeTablesProvidedMessage nodeRdiScopeTablesProvidedMessage)
			{
				EventRouter.Publish(new RdiRemoteDataProvidedEvent<RdiReadScopeTablesResponse>(nodeRdiScopeTablesProvidedMessage.Response, Description.Id, nodeRdiScopeTablesProvidedMessage.CorrelationId));
			}
			else if (message is NodeRdiDataValuesProvidedMessage nodeRdiDataValuesProvidedMessage)
			{
				EventRouter.Publish(new RdiRemoteDataProvidedEvent<RdiReadDataValuesResponse>(nodeRdiDataValuesProvidedMessage.Response, Description.Id, nodeRdiDataValuesProvidedMessage.CorrelationId));
			}
			else if (message is NodeRdiComponentStructuresRequestedMessage structuresRequestedMessage)
			{
				provideRdiComponentStructures(structuresRequestedMessage);
			}
			else if (message is NodeErrorMessage)
			{
				Errors.Add(((NodeErrorMessage)message).Error);
				EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(Address));
			}
			else if (message is NodeUserErrorMessage nodeUserErrorMessage)
			{
				// The error is labelled with the node's description id, or with its address when
				// no description has been received.
				ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError($"GRID NODE '{(Description != null ? Description.Id.ToString() : _address.ToString())}': {nodeUserErrorMessage.Message}", nodeUserErrorMessage.Detail, true));
			}
			else if (message is TaskProcessIdAssignedMessage processIdAssignedMessage)
			{
				EventRouter.Publish(new TaskProcessIdAssignedEvent(processIdAssignedMessage.TaskId, processIdAssignedMessage.ProcessId));
			}
			else if (message is NodeRdiStorageInspectionDetailsProvidedMessage inspectionDetailsProvidedMessage)
			{
				// Inspection rows are sorted by the user's saved sort order before the event is
				// published.
				EventRouter.Publish(new RdiStorageInspectionDataProvidedEvent(new TreeGridRowCollection(TreeGridRow.SortRows(RdiStorageInspectionRow.CreateFromInspectableStorageDetails(inspectionDetailsProvidedMessage.Details), ServiceLocator.Get<ClientSettings>().RdiStorageInspectorSortOrder.Get().GetDataSortDirectives(typeof(RdiStorageInspectionRow)))), Address));
			}
		}

		/// <summary>
		/// Answers the node's request for RDI structures using the contextual test's last execution
		/// output. A structure is only returned when its full id matches the requested one, not
		/// just its mapping id. Every id not matched comes back as unsatisfied. For example, a
		/// request for {A1, B2} against a test holding A1 and B3 returns [A1] and reports B2 as
		/// unsatisfied. If the test is missing or has not run, all requested ids are reported as
		/// unsatisfied.
		/// </summary>
		private void provideRdiComponentStructures(NodeRdiComponentStructuresRequestedMessage componentStructuresRequestedMessage)
		{
			var contextualTest = ServiceLocator.Get<IModelDataStore>().GetTest(componentStructuresRequestedMessage.ContextualTest);
			var structures = new List<nCrunch.Compiler.RuntimeDataInspection.RdiComponentStructure>(componentStructuresRequestedMessage.RequestedStructureIds.Length);

			if (contextualTest != null && contextualTest.HasRun)
			{
				var structuresByComponentMappingId = contextualTest.ExecutionOutput.GetRdiStructuresByComponentMappingId();
				foreach (var requestedStructureId in componentStructuresRequestedMessage.RequestedStructureIds)
				{
					var structure = structuresByComponentMappingId.TryGet(requestedStructureId.ComponentMappingId);
					if (structure != null && structure.Id == requestedStructureId)
						structures.Add(structure);
				}
			}

			var unsatisfiedStructureIds = componentStructuresRequestedMessage.RequestedStructureIds.Except(structures.Select(s => s.Id)).ToArray();
			_client.SendMessage(new ClientRdiStructuresProvidedMessage(componentStructuresRequestedMessage.CorrelationId, structures.ToArray(), unsatisfiedStructureIds));
		}

		/// <summary>
		/// Sends one reply covering every requested package. A package found in the local cache is
		/// listed with all its files. A package that is not found still gets an entry, with no
		/// files.
		/// </summary>
		private void sendDataForNugetPackages(NodePackageDependenciesRequiredMessage nodePackageDependenciesRequiredMessage)
		{
			var nugetPackagesWithFiles = new List<NugetPackageWithFiles>();

			foreach (var packageDependency in nodePackageDependenciesRequiredMessage.PackageDependencies)
			{
				Logger.LogLine(LogVerbosity.Debug, "Server node " + Description.Id + " has requested package: " + packageDependency);

				List<FilePath> nugetFilePaths;
				if (UserNugetPackageDependency.GetFromCache(packageDependency.PackageName, packageDependency.PackageVersion, out DirectoryPath cachePath).Exists)
				{
					nugetFilePaths = cachePath.GetAllFiles().ToList();
					foreach (var filePath in nugetFilePaths)
						Logger.LogLine(LogVerbosity.Debug, "Package file identified: " + filePath);
				}
				else
				{
					nugetFilePaths = new List<FilePath>();
					Logger.LogLine(LogVerbosity.Debug, "Requested package '" + packageDependency + "' was not found in the local package cache.  Sending no files to server");
				}

				nugetPackagesWithFiles.Add(new NugetPackageWithFiles(packageDependency, nugetFilePaths));
				// Recording the files here lets a later download request for them pass the check
				// in sendRequestedData.
				_knownNugetPackageFiles.AddRange(nugetFilePaths);
			}

			_client.SendMessage(new ClientNugetPackageFilesMessage(nugetPackagesWithFiles));
		}

		/// <summary>
		/// Replaces any activity with the same id and keeps the list sorted by ascending id. With
		/// ids [1, 4, 7], an update for 4 removes it, finds position 1 and reinserts it, giving [1,
		/// 4, 7]. A new id 5 is inserted at position 2.
		/// </summary>
		private void updateNodeActivity(NodeMessage message)
		{
			var updateMessage = (NodeActivityUpdatedMessage)message;
			Activities.RemoveAll(a => a.Id == updateMessage.ActivityId);

			var position = 0;
			while (position < Activities.Count && Activities[position].Id < updateMessage.ActivityId)
				position++;

			Activities.Insert(position, new ClientNodeActivity(updateMessage.ActivityId, updateMessage.ActivityName, updateMessage.ProgressNote, updateMessage.ApplicableClient, updateMessage.IsBackgroundActivity));
		}

		/// <summary>
		/// Adds the new request to the pending lists, then replies with byte sizes for everything
		/// still pending, including items from earlier requests that have not been downloaded yet.
		/// The dictionary is keyed by path, so a path requested twice is sized once.
		/// </summary>
		private void handleRequestForData(NodeSnapshotDataRequestMessage message)
		{
			_requestedComponentMemberIds.AddRange(message.RequestedMembers);
			_requestedReferencedAssemblies.AddRange(message.RequestedAssemblies);
			_requestedSnapshotMembers.AddRange(message.RequestedSnapshotMembers);
			_requestedNugetPackageFiles.AddRange(message.NugetFileDependencies);

			var sizeByFilePath = new Dictionary<FilePath, long>(_requestedComponentMemberIds.Count + _requestedReferencedAssemblies.Count + _requestedSnapshotMembers.Count + _requestedNugetPackageFiles.Count);
			var snapshot = ServiceLocator.Get<ISnapshot>();

			foreach (var requestedComponentMember in snapshot.GetMembersForMemberIds(_requestedComponentMemberIds.ToHashSet()))
			{
				// Content held in memory is sized as its encoded bytes. Content on disk is sized
				// from the file. A member whose file is missing is reported as zero bytes.
				if (requestedComponentMember.Content == null && !requestedComponentMember.FilePath.Exists())
					sizeByFilePath[requestedComponentMember.FilePath] = 0;
				else if (requestedComponentMember.Content == null)
					sizeByFilePath[requestedComponentMember.FilePath] = requestedComponentMember.FilePath.GetSize();
				else
					sizeByFilePath[requestedComponentMember.FilePath] = requestedComponentMember.TextEncoding.ContentEncoding.GetBytes(requestedComponentMember.Content).Length;
			}

			foreach (var requestedFile in _requestedSnapshotMembers.Concat(_requestedReferencedAssemblies))
			{
				if (requestedFile.Exists())
					sizeByFilePath[requestedFile] = requestedFile.GetSize();
				else
					sizeByFilePath[requestedFile] = 0;
			}

			_client.SendMessage(new ClientSnapshotDataDescriptionMessage(sizeByFilePath));
		}

		/// <summary>
		/// Uploads everything gathered by handleRequestForData. Snapshot members, referenced
		/// assemblies and package files are only sent if they belong to the current snapshot or to
		/// the known package files. Anything else is logged as an error and skipped. The pending
		/// lists are cleared at the end, so the next request starts empty.
		/// </summary>
		private void sendRequestedData()
		{
			var requestedMemberIdsSet = _requestedComponentMemberIds.ToHashSet();

			var snapshot = ServiceLocator.Get<ISnapshot>();
			var snapshotMemberSet = snapshot.Members.Select(m => m.FilePath).ToHashSet();
			var snapshotReferenceSet = snapshot.SnapshotComponents.SelectMany(s => s.AssemblyReferences).Select(a => a.File.Path).ToHashSet();

			// Component members are looked up by id in the current snapshot, and each match is
			// sent with the snapshot's current version.
			foreach (var containingComponentMemberFound in snapshot.GetMembersForMemberIds(_requestedComponentMemberIds.ToHashSet()))
				if (requestedMemberIdsSet.Contains(containingComponentMemberFound.Id))
					sendFileDataMessageForComponentMember(containingComponentMemberFound, snapshot.Version);

			foreach (var requestedSnapshotMember in _requestedSnapshotMembers)
				if (snapshotMemberSet.Contains(requestedSnapshotMember))
					sendFileDataMessageForSnapshotMember(requestedSnapshotMember, snapshot.Version);
				else
					ServiceLocator.Get<IErrorHandler>().LogError("An attempt was made by a grid node to request a snapshot member from outside the known set of files (" + requestedSnapshotMember + ")");

			foreach (var requestedSnapshotReference in _requestedReferencedAssemblies)
				if (snapshotReferenceSet.Contains(requestedSnapshotReference))
					sendReferencedAssembly(requestedSnapshotReference, snapshot.Version, null);
				else
					ServiceLocator.Get<IErrorHandler>().LogError("An attempt was made by a grid node to request an assembly reference file from outside the known set of files (" + requestedSnapshotReference + ")");

			foreach (var requestedNugetPackageFile in _requestedNugetPackageFiles)
				if (_knownNugetPackageFiles.Contains(requestedNugetPackageFile))
					sendNugetPackageFile(requestedNugetPackageFile);
				else
					ServiceLocator.Get<IErrorHandler>().LogError("An attempt was made by a grid node to request a nuget package file from outside the known set of files (" + requestedNugetPackageFile + ")");

			var numberOfRequestedFiles = _requestedComponentMemberIds.Count + _requestedReferencedAssemblies.Count + _requestedSnapshotMembers.Count + _requestedNugetPackageFiles.Count;
			Logger.LogLine("All " + numberOfRequestedFiles + " requested files have been transferred to " + _address);

			_requestedComponentMemberIds.Clear();
			_requestedReferencedAssemblies.Clear();
			_requestedSnapshotMembers.Clear();
			_requestedNugetPackageFiles.Clear();
		}

		/// <summary>
		/// Finishes a task the node reports as done. A task id this node is not tracking, for
		/// example one already aborted, is ignored.
		/// </summary>
		private void handleWorkCompletion(NodeWorkCompletedMessage workCompletedMessage)
		{
			var remotelyExecutingTask = _tasksBeingProcessedByNode.FirstOrDefault(t => workCompletedMessage.TaskId == t.Task.TaskId);
			if (remotelyExecutingTask == null)
				return;

			if (workCompletedMessage.PerfData != null)
			{
				// Timings from the node are aligned, and any gaps are filled with an activity
				// attributed to network overhead before the data is merged into the task's perf
				// tracker.
				workCompletedMessage.PerfData.EnsureTimesAreAligned();
				workCompletedMessage.PerfData.BackfillActivity("Overhead from network communication with grid node");
				remotelyExecutingTask.Task.PerfTracker.AddTrackedPerfDataToContext(workCompletedMessage.PerfData, null, true);
			}

			// A task that went out of date while running goes back to Unprocessed whatever the
			// outcome, so it runs again. Otherwise the node's success flag decides between
			// succeeded and failed.
			if (remotelyExecutingTask.Task.State == TaskState.BeingProcessedButOutOfDate)
				remotelyExecutingTask.Task.State = TaskState.Unprocessed;
			else if (workCompletedMessage.WasSuccessful)
				remotelyExecutingTask.Task.State = TaskState.ProcessingSucceeded;
			else
				remotelyExecutingTask.Task.State = TaskState.ProcessingFailed;

			remotelyExecutingTask.Task.LoggedText.Append(workCompletedMessage.LoggedText);
			remotelyExecutingTask.Task.ProcessingTime = workCompletedMessage.ProcessingTime;
			ServiceLocator.Get<IProcessingQueue>().MarkTaskAsNoLongerExecutingOnGrid(remotelyExecutingTask.Task);
			// The task leaves tracking before the type-specific handler runs. TaskProcessedEvent
			// is published last, after the completion handler has stored the results.
			_tasksBeingProcessedByNode.Remove(remotelyExecutingTask);

			Logger.LogLine(LogVerbosity.Medium, "Grid node {0} reports task completed: {1}", _address, remotelyExecutingTask.Task);

			if (workCompletedMessage is NodeBuildCompletedMessage)
				handleBuildCompletion((NodeBuildCompletedMessage)workCompletedMessage, remotelyExecutingTask);
			else if (workCompletedMessage is NodeAnalysisCompletedMessage)
				handleAnalysisCompletion((NodeAnalysisCompletedMessage)workCompletedMessage, remotelyExecutingTask);
			else if (workCompletedMessage is NodeTestRunCompletedMessage)
				handleTestRunCompletion((NodeTestRunCompletedMessage)workCompletedMessage, remotelyExecutingTask);

			EventRouter.UnsubscribeFrom<KillTaskRequestedEvent>(killTaskRequested, remotelyExecutingTask.Task.TaskId);
			EventRouter.Publish(new TaskProcessedEvent(remotelyExecutingTask.Task, workCompletedMessage.WasSuccessful));
		}

		/// <summary>
		/// Passes a remote build result to the completion handler, together with the unique names
		/// of every dependency in the task's environment.
		/// </summary>
		private void handleBuildCompletion(NodeBuildCompletedMessage message, RemotelyExecutingTask remoteTask)
		{
			var localTask = (LocalBuildTask)remoteTask.Task;

			// A failed build keeps the discovered tests, source line map and class method data of
			// the last primary build output, so those are not lost.
			if (!message.WasSuccessful && localTask.TargetComponent.PrimaryBuildOutput != null && message.BuildOutput != null)
			{
				message.BuildOutput.DiscoveredTests = localTask.TargetComponent.PrimaryBuildOutput.DiscoveredTests;
				message.BuildOutput.SourceLineMap = localTask.TargetComponent.PrimaryBuildOutput.SourceLineMap;
				message.BuildOutput.ClassMethodData = localTask.TargetComponent.PrimaryBuildOutput.ClassMethodData;
			}

			var nodeRdiStructure = message.BuildOutput?.InstrumentationOutput?.RdiStructure;
			var masterRdiStructure = localTask.TargetComponent?.PrimaryBuildOutput?.InstrumentationOutput?.RdiStructure;
			// When both RDI structures exist and come from the same snapshot version, the local
			// master structure replaces the one sent by the node.
			if (nodeRdiStructure != null && masterRdiStructure != null && message.BuildOutput.SnapshotVersion == localTask.TargetComponent.PrimaryBuildOutput.SnapshotVersion)
			{
				message.BuildOutput.InstrumentationOutput.RdiStructure = masterRdiStructure;
			}

			ServiceLocator.Get<TaskCompletionHandler>().HandleBuildCompleted(localTask.TargetComponent, remoteTask.ComponentsInTaskEnvironment.AllDependencies.Select(c => c.UniqueName).ToArray(), message.WasSuccessful, message.BuildOutput, Description.Id, localTask.PerfTracker, new StringBuilder());
		}

		private void handleAnalysisCompletion(NodeAnalysisCompletedMessage message, RemotelyExecutingTask remoteTask)
		{
			var localTask = (LocalAnalysisTask)remoteTask.Task;
			ServiceLocator.Get<TaskCompletionHandler>().HandleAnalysisCompleted(localTask.TargetComponent, remoteTask.ComponentsInTaskEnvironment.AllDependencies.Select(c => c.UniqueName).ToArray(), message.WasSuccessful, message.AnalysisOutput, Description.Id);
		}

		private void handleTestRunCompletion(NodeTestRunCompletedMessage message, RemotelyExecutingTask remoteTask)
		{
			var localTask = (LocalTestExecutionTask)remoteTask.Task;
			ServiceLocator.Get<TaskCompletionHandler>().HandleTestExecutionCompleted(localTask.TargetComponent, remoteTask.ComponentsInTaskEnvironment.AllDependencies, message.SnapshotVersion, message.TestOutput, message.WorkspaceBasePath, message.TestOutput.ComponentTestExecutionMaps, message.CompiledFileVersionsById, Description.Id, localTask.TaskId, message.WasSuccessful, localTask.PerfTracker, localTask.TestGroupsToExecute);
		}

		/// <summary>
		/// Only file data messages are held back until the snapshot is loaded. The "no data"
		/// messages elsewhere are sent straight away.
		/// </summary>
		private void sendOrQueueFileMessage(IClientFileDataMessage message)
		{
			if (_nodeHasLoadedSnapshot)
				_client.SendMessage((ClientMessage)message);
			else
				_queuedFileDataMessages.Add(message);
		}

		/// <summary>
		/// There are three outcomes. A missing file gets a no-data message. A readable file gets a
		/// data message carrying its cached hash. A file that exists but cannot be read is reported
		/// as an error and also gets a no-data message.
		/// </summary>
		private void sendFileDataMessageForSnapshotMember(FilePath filePath, int snapshotVersion)
		{
			if (!filePath.Exists())
			{
				_client.SendMessage(new ClientSnapshotMemberNoDataMessage(filePath, snapshotVersion));
				return;
			}

			if (filePath.CanOpenWithReadAccess())
			{
				sendOrQueueFileMessage(new ClientSnapshotMemberDataMessage(filePath, snapshotVersion, ServiceLocator.Get<IHashCache>().GetHashForFile(filePath)));
				return;
			}

			if (filePath.Exists())
				reportFileAccessError(filePath);

			_client.SendMessage(new ClientSnapshotMemberNoDataMessage(filePath, snapshotVersion));
		}

		/// <summary>
		/// A null hash means the hash is taken from the hash cache.
		/// SynchroniseReferencedAssemblyUpdate passes one in, while sendRequestedData passes null.
		/// </summary>
		private void sendReferencedAssembly(FilePath requestedAssembly, int snapshotVersion, Hash hash)
		{
			if (requestedAssembly.CanOpenWithReadAccess())
			{
				sendOrQueueFileMessage(new ClientAssemblyDataMessage(requestedAssembly, snapshotVersion, hash ?? ServiceLocator.Get<IHashCache>().GetHashForFile(requestedAssembly)));
				return;
			}

			if (requestedAssembly.Exists())
				reportFileAccessError(requestedAssembly);

			_client.SendMessage(new ClientAssemblyNoDataMessage(requestedAssembly, snapshotVersion));
		}

		private void sendNugetPackageFile(FilePath nugetPackageFile)
		{
			if (nugetPackageFile.CanOpenWithReadAccess())
			{
				sendOrQueueFileMessage(new ClientNugetFileDataMessage(nugetPackageFile));
				return;
			}

			if (nugetPackageFile.Exists())
				reportFileAccessError(nugetPackageFile);

			_client.SendMessage(new ClientNugetFileDataMessage(nugetPackageFile));
		}

		/// <summary>
		/// A member whose Content is set is sent as encoded bytes with the encoding preamble, along
		/// with its TextEncoding. A member without Content is sent from its file path if the file
		/// can be read. A member with neither content nor a file gets a no-data message.
		/// </summary>
		private void sendFileDataMessageForComponentMember(SnapshotComponentMember member, int snapshotVersion)
		{
			if (member.Content == null && !member.FilePath.Exists())
			{
				_client.SendMessage(new ClientComponentMemberNoDataMessage(member.Id, member.Version, snapshotVersion));
				return;
			}

			if (member.Content == null)
			{
				if (member.FilePath.CanOpenWithReadAccess())
				{
					sendOrQueueFileMessage(new ClientComponentMemberDataMessage(member.Id, member.FilePath, member.Version, snapshotVersion, member.Hash));
					return;
				}

				if (member.FilePathOnClient.Exists())
					reportFileAccessError(member.FilePathOnClient);

				_client.SendMessage(new ClientComponentMemberNoDataMessage(member.Id, member.Version, snapshotVersion));
			}
			else
			{
				sendOrQueueFileMessage(new ClientComponentMemberDataMessage(member.Id, member.TextEncoding.ContentEncoding.GetBytesWithPreamble(member.Content), member.TextEncoding, member.Version, snapshotVersion, member.Hash));
			}
		}

		/// <summary>
		/// Raises a global error naming the file and, where they can be found, the processes
		/// locking it. Nothing is reported before the node has a description, because the message
		/// needs its id.
		/// </summary>
		private void reportFileAccessError(FilePath file)
		{
			if (Description == null)
				return;

			var processesLockingTheFile = file.GetProcessesLockingThisFile();

			var errorTitle = "File '" + file.GetFileName() + "' could not be opened and uploaded to remote server '" + Description.Id + "'";

			string errorDetail;
			if (processesLockingTheFile == null || processesLockingTheFile.Count == 0)
			{
				errorDetail = "NCrunch was unable to open the file at '" + file + "' for upload to the remote server '" + Description.Id + "'\r\n" +
					"Check that the file is not exclusively locked by another process.\r\n\r\n" +
					"The file will not be copied to the remote server.  Any builds or tests executed on the remote server that depend on this file will likely fail to run correctly.\r\n\r\n" +
					"You must reset the NCrunch engine or reconnect to the remote server if you wish to attempt to re-upload the file.";
			}
			else
			{
				errorDetail = "NCrunch was unable to open the file at '" + file + "' for upload to the remote server '" + Description.Id + "'\r\n" +
					"This file is locked by the following processes: " + processesLockingTheFile.Select(l => l.ProcessName + " (PID = " + l.Id.ToString() + ")").JoinAsStrings(", ") + "\r\n\r\n" +
					"The file will not be copied to the remote server.  Any builds or tests executed on the remote server that depend on this file will likely fail to run correctly.\r\n\r\n" +
					"You must reset the NCrunch engine or reconnect to the remote server if you wish to attempt to re-upload the file.";
			}

			ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError(errorTitle, errorDetail, true));
		}

		/// <summary>
		/// Answers a node's work request for one lane. If the client's snapshot is newer than the
		/// node's, for example client version 12 against node version 11, the node gets a no-work
		/// reply flagged as out of date. An equal or newer node version passes this check.
		/// </summary>
		private void tryToSupplyWorkForNode(ResourceUsageStamp resourcesInUseByNode, int currentSnapshotVersionOnNode, int laneId, int numberOfWorkersAvailableOnNodeLane, long syncId, Guid plannedTaskId)
		{
			var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;
			if (snapshotVersion > currentSnapshotVersionOnNode)
			{
				Logger.LogLine("Rejecting node's request for work because the node's snapshot version is out of date ({0} < {1})", currentSnapshotVersionOnNode, snapshotVersion);
				sendNoWorkResponseMessage(true, syncId);
				return;
			}

			List<LocalProcessingTask> tasksForNode = new List<LocalProcessingTask>();
			// Each fetched task adds its resources to the running usage and uses up its thread
			// count. With 4 workers free, a task needing 3 threads leaves 1 for the next fetch,
			// and the loop stops at 0 or when the queue has nothing to offer.
			while (numberOfWorkersAvailableOnNodeLane > 0)
			{
				var taskFetchResult = ServiceLocator.Get<IProcessingQueue>().FetchTaskForGridProcessing(
					new GridNodeLane(Description.Id, laneId), 
					resourcesInUseByNode, 
					Description.Capabilities, 
					_testFilter,
					Description.MaxThreadsPerLane[laneId],
					numberOfWorkersAvailableOnNodeLane);

				if (taskFetchResult.IsNull)
					break;

				// A planned-only result is not sent as work. The node is told about the plan, and
				// fetching stops for this request.
				if (taskFetchResult.PlannedExecutionOnly)
				{
					Logger.LogLine("Work request for node " + Description.Id + " resulted in allocation of a planned multithreaded task: " + taskFetchResult.Task);

					_client.SendMessage(new ClientPlannedTaskAssignedMessage(taskFetchResult.Task.TaskId, laneId, taskFetchResult.Task.ThreadCount));
					break;
				}

				tasksForNode.Add(taskFetchResult.Task);
				resourcesInUseByNode = taskFetchResult.Task.ResourcesUsed.MergeWith(resourcesInUseByNode);
				numberOfWorkersAvailableOnNodeLane -= (int)taskFetchResult.Task.ThreadCount;
			}

			// If the node expected a planned task that the queue did not hand out, the node is
			// told the plan has been reassigned.
			if (plannedTaskId != Guid.Empty && !tasksForNode.Any(t => t.TaskId == plannedTaskId))
			{
				Logger.LogLine("Planned task '" + plannedTaskId + "' for node " + _address + " was not provided by the queue.  It is either no longer as important or has been removed.  Task plan is being reassigned.");
				HandleTaskPlanReassignment(plannedTaskId, laneId);
			}

			if (tasksForNode.Count == 0)
			{
				Logger.LogLine("Rejecting node's request for work because no work is available");
				sendNoWorkResponseMessage(false, syncId);
				return;
			}

			Logger.LogLine(LogVerbosity.Medium, "Sending processing instructions to node {0} for {1} tasks", _address, tasksForNode.Count);

			var collectionToProcess = new List<RemotelyExecutingTask>(tasksForNode.Count);
			foreach (var task in tasksForNode)
				collectionToProcess.Add(new RemotelyExecutingTask(task, task.GetComponentsInTaskEnvironment()));

			// Tasks are tracked before the instructions are sent, and each one then gets a kill
			// subscription keyed by its task id. handleWorkCompletion or abortTask removes that
			// subscription.
			_tasksBeingProcessedByNode.AddRange(collectionToProcess);

			ProcessTasks(tasksForNode);

			foreach (LocalProcessingTask task in tasksForNode)
				EventRouter.SubscribeTo<KillTaskRequestedEvent>(killTaskRequested, EventSubscriptionThread.Current, task.TaskId);
		}

		/// <summary>
		/// Forwards the kill to the node. The task stays tracked until the node reports completion.
		/// For test tasks, the ids of the affected tests are published straight away.
		/// </summary>
		private void killTaskRequested(KillTaskRequestedEvent e)
		{
			_client.SendMessage(new ClientKillTaskRequestedMessage(e.TaskId));

			var affectedTestTask = _tasksBeingProcessedByNode.Select(t => t.Task).FirstOrDefault(t => t.TaskId == e.TaskId) as LocalTestExecutionTask;
			if (affectedTestTask != null)
				EventRouter.Publish(new TestTaskKilledEvent(affectedTestTask.TestIdsToExecute.ToArray()));
		}

		private void sendNoWorkResponseMessage(bool isRequestingSnapshotOutOfDate, long syncId)
		{
			_client.SendMessage(new ClientNoWorkResponseMessage(isRequestingSnapshotOutOfDate, syncId));
		}

		public SelectorNode TestFilter => _testFilter;

		/// <summary>
		/// Sends builds, analyses and test runs together in one message, along with the custom
		/// environment variables and a UTC timestamp. Building each instruction also fires that
		/// task type's start notification.
		/// </summary>
		public void ProcessTasks(IList<LocalProcessingTask> tasks)
		{
			var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;

			var message = new ClientWorkResponseMessage(
				tasks.Where(t => t is LocalBuildTask)
					.Select(t => prepareNodeBuildInstructionForLocalTask(t as LocalBuildTask, snapshotVersion))
					.ToArray(),
				tasks.Where(t => t is LocalAnalysisTask)
					.Select(t => prepareNodeAnalysisInstructionForLocalTask(t, snapshotVersion))
					.ToArray(),
				tasks.Where(t => t is LocalTestExecutionTask)
					.Select(t => prepareNodeTestInstructionForLocalTask(t, snapshotVersion))
					.ToArray(),

				ServiceLocator.Get<ClientSettings>().CustomEnvironmentVariables.Get(),
				CurrentDate.UtcNow);

			_client.SendMessage(message);
		}

		private NodeBuildInstruction prepareNodeBuildInstructionForLocalTask(LocalBuildTask localTask, int snapshotVersion)
		{
			ServiceLocator.Get<TaskCompletionHandler>().HandleBuildStarted(localTask.TargetComponent, snapshotVersion, localTask.GridNodeToExecuteOn);

			return new NodeBuildInstruction(
				localTask.TaskId,
				localTask.LaneId,
				localTask.TargetComponent.UniqueName,
				localTask.ResourcesUsed,

				localTask.ExtractCoverageReportStructure,

				ServiceLocator.Get<CoreSettings>().LogVerbosity.Get());
		}

		private NodeTaskInstruction prepareNodeAnalysisInstructionForLocalTask(LocalProcessingTask localTask, int snapshotVersion)
		{
			ServiceLocator.Get<TaskCompletionHandler>().HandleAnalysisStarted(localTask.TargetComponent, snapshotVersion, localTask.GridNodeToExecuteOn);

			return new NodeTaskInstruction(
				localTask.TaskId,
				localTask.LaneId,
				localTask.TargetComponent.UniqueName,
				localTask.ResourcesUsed,
				ServiceLocator.Get<CoreSettings>().LogVerbosity.Get());
		}

		/// <summary>
		/// Stores per-dependency class method data, mapping data and RDI structures under the task
		/// id, so completion handling can use the same values later. Only tests still present in
		/// the model store are sent as pending tests. ToDictionary throws if two dependencies share
		/// a unique name or mapping id.
		/// </summary>
		private NodeRunTestsInstruction prepareNodeTestInstructionForLocalTask(LocalProcessingTask localTask, int snapshotVersion)
		{
			var localTestExecutionTask = (LocalTestExecutionTask)localTask;
			var allComponentDependencies = localTask.TargetComponent.GetFlattenedDependencies().AllDependencies;
			var classMethodDataByComponent = allComponentDependencies.ToDictionary(c => c.UniqueName, c => c.PrimaryBuildOutput.ClassMethodData);
			var componentMappingDataByComponentId = allComponentDependencies.ToDictionary(c => c.MappingId, c => new ComponentMappingData(c.PrimaryBuildOutput.SourceLineMap, c.PrimaryBuildOutput.InstrumentationOutput));
			// The item counts are taken from the mapping data just built for the same mapping id.
			var mappingItemCountsByComponentId = allComponentDependencies.ToDictionary(c => c.MappingId, c => new MappingItemCounts(componentMappingDataByComponentId[c.MappingId]));
			var rdiStructureByComponent = allComponentDependencies.ToDictionary(c => c.UniqueName, c => c.PrimaryBuildOutput.InstrumentationOutput?.RdiStructure);
			ServiceLocator.Get<TestExecutionTaskStateRetainer>().StoreStateForTestTask(localTestExecutionTask.TaskId, new TestTaskRetainedState(classMethodDataByComponent, componentMappingDataByComponentId, rdiStructureByComponent));
			EventRouter.Publish(new TestExecutionStartedEvent(localTask.TargetComponent, localTestExecutionTask.TestIdsToExecute.ToArray(), snapshotVersion, Description.Id, localTestExecutionTask.TaskId));

			var modelDataStore = ServiceLocator.Get<IModelDataStore>();
			var pendingTests = localTestExecutionTask.TestGroupsToExecute.SelectMany(testGroup => testGroup.Tests).Where(t => modelDataStore.GetTest(t.TestName) != null).Select(t => t.CreatePendingTest()).ToArray();

			return new NodeRunTestsInstruction(
				localTask.TaskId,
				localTask.LaneId,
				localTask.TargetComponent.UniqueName,
				pendingTests,
				localTestExecutionTask.NewProcessTag,
				localTestExecutionTask.ContainsHighPriorityTests,
				localTestExecutionTask.TestFrameworkName,
				localTask.ResourcesUsed,
				mappingItemCountsByComponentId,
				ServiceLocator.Get<CoreSettings>().LogVerbosity.Get(),
				localTask.ThreadCount);
		}

		/// <summary>
		/// Sends the whole current snapshot and then sets _snapshotSent, which switches on the
		/// incremental synchronise methods. All snapshot components are recorded as present on the
		/// node, so AddComponent will not send them again.
		/// </summary>
		public void SendSnapshot()
		{
			var snapshot = ServiceLocator.Get<ISnapshot>();

			var snapshotMessage = new ClientSnapshotMessage((Snapshot)snapshot, new NodeUsageIdentifier(snapshot.SolutionFilePath), ServiceLocator.Get<IModelDataStore>().SnapshotPersistentId, UserNugetPackageDependency.GetKnownPackageCacheDirectories(), WindowsIdentity.GetCurrent().Name);
			_client.SendMessage(snapshotMessage);
			_snapshotSent = true;

			foreach (var component in snapshot.SnapshotComponents)
				_componentsExistingOnNode.Add(component.UniqueName);
		}

		/// <summary>
		/// Dropped until the full snapshot has been sent. After that, the member goes through
		/// sendFileDataMessageForComponentMember and is queued until the node has loaded the
		/// snapshot.
		/// </summary>
		public void SynchroniseComponentMemberUpdate(SnapshotComponentMember member, int snapshotVersion)
		{
			if (!_snapshotSent)
				return;

			sendFileDataMessageForComponentMember(member, snapshotVersion);
		}

		public int GetNumberOfGridTasksInProgress() { return _tasksBeingProcessedByNode.Count; }

		public void SynchroniseReferencedAssemblyUpdate(FilePath referenceFilePath, int snapshotVersion, Hash hash)
		{
			if (!_snapshotSent)
				return;

			sendReferencedAssembly(referenceFilePath, snapshotVersion, hash);
		}

		/// <summary>
		/// Sent only after the snapshot, and only for a component the node does not yet hold. This
		/// keeps repeated calls for the same component harmless.
		/// </summary>
		public void AddComponent(SnapshotComponent newComponent, int snapshotVersion)
		{
			if (!_snapshotSent || _componentsExistingOnNode.Contains(newComponent.UniqueName))
				return;

			_client.SendMessage(new ClientComponentAddedMessage(newComponent, snapshotVersion));
			_componentsExistingOnNode.Add(newComponent.UniqueName);
		}

		/// <summary>
		/// The mirror of AddComponent: only a component recorded as present on the node is removed,
		/// and it is removed from the record once the message has been sent.
		/// </summary>
		public void RemoveComponent(ComponentUniqueName uniqueName, int snapshotVersion)
		{
			if (!_snapshotSent || !_componentsExistingOnNode.Contains(uniqueName))
				return;

			_client.SendMessage(new ClientComponentRemovedMessage(uniqueName, snapshotVersion));
			_componentsExistingOnNode.Remove(uniqueName);
		}

		public long NumberOfNetworkMessagesSent => _client.NumberOfNetworkMessagesSent;
		public DateTime LastMessageReceivedTime => _client.LastMessageReceivedTime;
		public AppliedGridServerReference ServerReference => _serverReference;

		/// <summary>
		/// A readable changed file is sent as updated member data, and it is queued if the node has
		/// not loaded the snapshot yet. A file that exists but cannot be read is reported as an
		/// error. A file that no longer exists sends nothing.
		/// </summary>
		public void SendAdditionalFilesToInclude(FilePath[] changedFiles)
		{
			var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;

			foreach (var changedFile in changedFiles)
			{
				if (changedFile.CanOpenWithReadAccess())
				{
					sendOrQueueFileMessage(new ClientUpdatedSnapshotMemberDataMessage(changedFile, snapshotVersion, ServiceLocator.Get<IHashCache>().GetHashForFile(changedFile)));
					continue;
				}

				if (changedFile.Exists())
					reportFileAccessError(changedFile);
			}
		}

		/// <summary>
		/// Each deletion is sent straight away with the current snapshot version, without going
		/// through the queue.
		/// </summary>
		public void DeleteAdditionalFilesToInclude(FilePath[] deletedFiles)
		{
			var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;

			foreach (var deletedFile in deletedFiles)
				_client.SendMessage(new ClientSnapshotMemberDataRemovedMessage(deletedFile, snapshotVersion));
		}

		private void testStorageCleanupRequested(RdiGridTestStorageCleanupRequestedEvent e)
		{
			_client.SendMessage(new ClientRdiTestStorageCleanupRequestedMessage(e.TestStorageId));
		}

		private void rdiStorageInspectionRefreshRequested(RdiStorageInspectionRefreshRequestedEvent e)
		{
			_client.SendMessage(new ClientRdiStorageInspectionRefreshRequestedMessage());
		}

		private void rdiStorageDeleteRequestedEvent(RdiStorageDeleteRequestedEvent e)
		{
			_client.SendMessage(new ClientRdiStorageDeleteRequestedMessage(e.StoragePath));
		}

		public void RequestCancelled(Guid requestId)
		{
			_client.SendMessage(new ClientRequestCancelledMessage(requestId));
		}

		/// <summary>
		/// Also called from tryToSupplyWorkForNode when a planned task was not handed out.
		/// </summary>
		public void HandleTaskPlanReassignment(Guid taskId, int laneId)
		{
			_client.SendMessage(new ClientPlannedTaskReassignedMessage(taskId, laneId));
		}
	}
}
