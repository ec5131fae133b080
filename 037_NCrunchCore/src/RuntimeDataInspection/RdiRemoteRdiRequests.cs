/*
 * Routed events that carry an RDI request to a grid node and carry that node's query result back,
 * paired by a correlation id. Both events summarise themselves by the correlation id alone.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiRemoteDataRequestedEvent<TDataRequest> : RoutedEvent
    {
        public RdiRemoteDataRequestedEvent(TDataRequest request, GridNodeId node, Guid correlationId)
        {
            NodeId = node;
            Request = request;
            CorrelationId = correlationId;
        }

        public GridNodeId NodeId { get; }
        public TDataRequest Request { get; }

        public Guid CorrelationId { get; }

        /// <summary>
        /// The key is the node id as text, so requests for the same node share one key.
        /// </summary>
        public override object Key => NodeId.ToString();

        protected override string GetEventSummary()
        {
            return CorrelationId.ToString();
        }
    }

    public class RdiRemoteDataProvidedEvent<TDataResponse> : RoutedEvent
    {
        public RdiRemoteDataProvidedEvent(RdiQueryResult<TDataResponse> response, GridNodeId node, Guid correlationId)
        {
            Response = response;
            CorrelationId = correlationId;
            Node = node;
        }

        /// <summary>
        /// Wraps the success, error or cancellation outcome produced for the request with the same
        /// correlation id.
        /// </summary>
        public RdiQueryResult<TDataResponse> Response { get; }

        public Guid CorrelationId { get; }
        public GridNodeId Node { get; }

        protected override string GetEventSummary()
        {
            return CorrelationId.ToString();
        }
    }
}
