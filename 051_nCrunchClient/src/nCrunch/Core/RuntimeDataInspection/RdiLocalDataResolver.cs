using System;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;

namespace nCrunch.Core.RuntimeDataInspection
{
	/// <summary>
	/// Answers queries for runtime data recorded by tests run on this machine, from the RDI storage
	/// of the current snapshot. The storage is opened once the client model is aligned (the
	/// snapshot's persistent id is then known) and released when the engine is disabled. Without
	/// RDI storage settings there is no storage, and queries report that no data is available.
	/// </summary>
	public class RdiLocalDataResolver : IRdiLocalDataResolver
	{
		private RdiSplitSnapshot _splitSnapshot;
		private RdiDataSource _dataSource;

		public RdiLocalDataResolver()
		{
			EventRouter.SubscribeTo<ClientModelAlignedEvent>(e => openSnapshotStorage(), EventSubscriptionThread.Current);
			EventRouter.SubscribeTo<SystemDisabledEvent>(e => closeSnapshotStorage(), EventSubscriptionThread.Current);
		}

		public IRdiSplitSnapshot SplitSnapshot => _splitSnapshot;

		public RdiSplitStorageRoot SplitStorageRoot { get; private set; }

		private void openSnapshotStorage()
		{
			closeSnapshotStorage();

			var coreSettings = ServiceLocator.Get<CoreSettings>();
			if (!coreSettings.RdiStorageSettingsAreSpecified)
				return;

			if (SplitStorageRoot == null)
				SplitStorageRoot = new RdiSplitStorageRoot(coreSettings.RdiStorageSettings.Get());

			var snapshot = ServiceLocator.Get<ISnapshot>();
			_splitSnapshot = SplitStorageRoot.GetRdiSnapshotForClientSnapshot(ServiceLocator.Get<IModelDataStore>().SnapshotPersistentId, new NodeUsageIdentifier(snapshot.SolutionFilePath));

			if (_splitSnapshot != null)
				_dataSource = new RdiDataSource(_splitSnapshot);
		}

		private void closeSnapshotStorage()
		{
			_dataSource?.Dispose();
			_dataSource = null;

			if (_splitSnapshot != null)
				SplitStorageRoot.StopUsingSnapshot(_splitSnapshot);

			_splitSnapshot = null;
		}

		/// <summary>
		/// The node is always this machine for the local resolver.
		/// </summary>
		public void RequestScopeFrame(RdiReadScopeFrameRequest request, GridNodeId node, Action<RdiQueryResult<ResolvedScopeFrame>> responseHandler, ProgressReporter progressReporter)
		{
			getDataSource(responseHandler)?.RequestScopeFrame(request, responseHandler);
		}

		public void RequestScopeFrameCount(RdiReadScopeFrameCountRequest request, GridNodeId node, Action<RdiQueryResult<RdiResolvedScopeFrameCount>> responseHandler)
		{
			getDataSource(responseHandler)?.RequestScopeFrameCount(request, responseHandler);
		}

		public void RequestScopeTables(RdiReadScopeTablesRequest request, GridNodeId node, Action<RdiQueryResult<RdiReadScopeTablesResponse>> responseHandler)
		{
			getDataSource(responseHandler)?.RequestScopeTables(request, responseHandler);
		}

		public void RequestDataPointValues(RdiReadDataValuesRequest request, GridNodeId node, Action<RdiQueryResult<RdiReadDataValuesResponse>> responseHandler, ProgressReporter progressReporter)
		{
			getDataSource(responseHandler)?.RequestDataPointValues(request, responseHandler);
		}

		private RdiDataSource getDataSource<TResult>(Action<RdiQueryResult<TResult>> responseHandler)
		{
			if (_dataSource == null)
				responseHandler(RdiQueryResult<TResult>.CreateErrorResult("No runtime data is stored for this solution on this machine."));

			return _dataSource;
		}
	}
}
