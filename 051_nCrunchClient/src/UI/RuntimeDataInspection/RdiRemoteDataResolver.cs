/*
 * Sends RDI data requests to grid nodes as events and routes each reply back to the caller's
 * handler by correlation id. Each Request method records an ActiveRdiDataRequest keyed by the
 * request's RequestId and then publishes an RdiRemoteDataRequestedEvent for the node. A matching
 * provided event removes the record, completes any progress task and invokes the handler. A
 * cancellation drops the record, so a late reply for that id finds nothing and is ignored; all
 * these paths share the one dictionary.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Containers;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiRemoteDataResolver : IRdiRemoteDataResolver
	{
		/// <summary>
		/// Holds the handler as object so requests of four response types can share one dictionary;
		/// each reply method casts it back to the Action type that matches its own event.
		/// </summary>
		private class ActiveRdiDataRequest
		{
			public readonly Guid CorrelationId;
			public readonly GridNodeId Node;
			public readonly object ResponseHandler;
			public readonly ProgressTask ProgressTask;

			public ActiveRdiDataRequest(Guid correlationId,GridNodeId node, object responseHandler, ProgressTask progressTask)
			{
				CorrelationId = correlationId;
				Node = node;
				ResponseHandler = responseHandler;
				ProgressTask = progressTask;
			}
		}

		/// <summary>
		/// Keyed by the request's RequestId; Dictionary.Add throws ArgumentException if an id is
		/// registered again while its first request is still pending.
		/// </summary>
		private Dictionary<Guid, ActiveRdiDataRequest> _activeDataRequests = new Dictionary<Guid, ActiveRdiDataRequest>();

		public RdiRemoteDataResolver()
		{
			// One subscription per response type plus cancellation, made in the constructor, so
			// replies are matched only once an instance exists.
			EventRouter.SubscribeTo<RdiRemoteDataProvidedEvent<ResolvedScopeFrame>>(remoteScopeFrameProvided);
			EventRouter.SubscribeTo<RdiRemoteDataProvidedEvent<RdiReadScopeTablesResponse>>(remoteLogSummaryProvided);
			EventRouter.SubscribeTo<RdiRemoteDataProvidedEvent<RdiResolvedScopeFrameCount>>(remoteScopeFrameCountProvided);
			EventRouter.SubscribeTo<RdiRemoteDataProvidedEvent<RdiReadDataValuesResponse>>(dataValuesProvided);
			EventRouter.SubscribeTo<RequestCancelledEvent>(requestCancelled);
		}

		private void requestCancelled(RequestCancelledEvent e)
		{
			// Removing an id that is not pending does nothing, so cancelling an already answered
			// request is harmless.
			_activeDataRequests.Remove(e.RequestId);
		}

		private void remoteScopeFrameProvided(RdiRemoteDataProvidedEvent<ResolvedScopeFrame> e)
		{
			// A null from completeDataRequest casts to null and the handler call is skipped; an id
			// registered by a request of another response type would make this cast throw
			// InvalidCastException.
			Action<RdiQueryResult<ResolvedScopeFrame>> handler = (Action<RdiQueryResult<ResolvedScopeFrame>>)completeDataRequest(e.CorrelationId);
			handler?.Invoke(e.Response);
		}

		private void remoteScopeFrameCountProvided(RdiRemoteDataProvidedEvent<RdiResolvedScopeFrameCount> e)
		{
			Action<RdiQueryResult<RdiResolvedScopeFrameCount>> handler = (Action<RdiQueryResult<RdiResolvedScopeFrameCount>>)completeDataRequest(e.CorrelationId);
			handler?.Invoke(e.Response);
		}

		public void RequestScopeFrame(RdiReadScopeFrameRequest request, GridNodeId node, Action<RdiQueryResult<ResolvedScopeFrame>> responseHandler, ProgressReporter progressReporter)
		{
			// The progress reporter is optional; with none, the record holds a null task and
			// completion skips it.
			ProgressTask progressTask = null;

			if (progressReporter != null)
				progressTask = progressReporter.BeginTask("Requesting frame from " + node, ProgressTaskReportingStyle.Static);

			ActiveRdiDataRequest activeDataRequest = new ActiveRdiDataRequest(request.RequestId, node, responseHandler, progressTask);
			// Registering before publishing means a reply that arrives while Publish is still
			// running can already be matched.
			_activeDataRequests.Add(activeDataRequest.CorrelationId, activeDataRequest);

			EventRouter.Publish(new RdiRemoteDataRequestedEvent<RdiReadScopeFrameRequest>(request, node, activeDataRequest.CorrelationId));
		}

		public void RequestScopeFrameCount(RdiReadScopeFrameCountRequest request, GridNodeId node, Action<RdiQueryResult<RdiResolvedScopeFrameCount>> responseHandler)
		{
			// Frame counts are requested without progress reporting, so the record's task is null.
			ActiveRdiDataRequest activeDataRequest = new ActiveRdiDataRequest(request.RequestId, node, responseHandler, null);
			_activeDataRequests.Add(activeDataRequest.CorrelationId, activeDataRequest);

			EventRouter.Publish(new RdiRemoteDataRequestedEvent<RdiReadScopeFrameCountRequest>(request, node, activeDataRequest.CorrelationId));
		}

		public void RequestScopeTables(RdiReadScopeTablesRequest request, GridNodeId node, Action<RdiQueryResult<RdiReadScopeTablesResponse>> responseHandler)
		{
			ActiveRdiDataRequest activeDataRequest = new ActiveRdiDataRequest(request.RequestId, node, responseHandler, null);
			_activeDataRequests.Add(activeDataRequest.CorrelationId, activeDataRequest);

			EventRouter.Publish(new RdiRemoteDataRequestedEvent<RdiReadScopeTablesRequest>(request, node, activeDataRequest.CorrelationId));
		}

		private void remoteLogSummaryProvided(RdiRemoteDataProvidedEvent<RdiReadScopeTablesResponse> e)
		{
			Action<RdiQueryResult<RdiReadScopeTablesResponse>> handler = (Action<RdiQueryResult<RdiReadScopeTablesResponse>>)completeDataRequest(e.CorrelationId);
			handler?.Invoke(e.Response);
		}

		public void RequestDataPointValues(RdiReadDataValuesRequest request, GridNodeId node, Action<RdiQueryResult<RdiReadDataValuesResponse>> responseHandler, ProgressReporter progressReporter)
		{
			ProgressTask progressTask = null;

			if (progressReporter != null)
				progressTask = progressReporter.BeginTask("Searching frames on " + node, ProgressTaskReportingStyle.Static);

			ActiveRdiDataRequest activeDataRequest = new ActiveRdiDataRequest(request.RequestId, node, responseHandler, progressTask);
			_activeDataRequests.Add(activeDataRequest.CorrelationId, activeDataRequest);

			EventRouter.Publish(new RdiRemoteDataRequestedEvent<RdiReadDataValuesRequest>(request, node, activeDataRequest.CorrelationId));
		}

		private void dataValuesProvided(RdiRemoteDataProvidedEvent<RdiReadDataValuesResponse> e)
		{
			Action<RdiQueryResult<RdiReadDataValuesResponse>> handler = (Action<RdiQueryResult<RdiReadDataValuesResponse>>)completeDataRequest(e.CorrelationId);
			handler?.Invoke(e.Response);
		}

		/// <summary>
		/// Looks up and retires a pending request, returning its handler, or null when the id is
		/// not pending because it was cancelled, already answered or never registered.
		/// </summary>
		private object completeDataRequest(Guid correlationId)
		{
			ActiveRdiDataRequest activeRdiDataRequest = _activeDataRequests.TryGet(correlationId);
			if (activeRdiDataRequest == null) return null;

			// Removing the record before the handler runs means a second reply with the same id
			// returns null and the handler is invoked at most once.
			_activeDataRequests.Remove(correlationId);

			activeRdiDataRequest.ProgressTask?.Complete();

			return activeRdiDataRequest.ResponseHandler;
		}
	}
}
