/*
 * Gives each aggregation sub-request a fresh GUID when it is constructed, so frame-count and
 * scope-frame requests can be told apart by ID.
 */
using System;

namespace nCrunch.Client.UI.RuntimeDataInspection.Aggregation
{
	public abstract class RdiAggregationSubRequest
	{
		public RdiAggregationSubRequest()
		{
			SubRequestId = Guid.NewGuid();
		}

		public Guid SubRequestId { get; }
	}

	public class RdiFrameCountSubRequest : RdiAggregationSubRequest
	{
	}
	public class RdiScopeFrameSubRequest : RdiAggregationSubRequest
	{
	}
}
