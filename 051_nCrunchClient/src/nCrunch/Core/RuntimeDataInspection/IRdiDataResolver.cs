/*
 * Requests runtime data inspection results from a given grid node: scope frames, frame counts,
 * scope tables and data point values. Each result is delivered to a callback as an RdiQueryResult
 * rather than returned, so callers handle it when it arrives. The local variant adds access to a
 * split snapshot and split storage root.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection.Storage;

namespace nCrunch.Core.RuntimeDataInspection
{
	public interface IRdiDataResolver
	{
		/// <summary>
		/// Frame and value requests also take a ProgressReporter, which is optional only for
		/// values.
		/// </summary>
		void RequestScopeFrame(RdiReadScopeFrameRequest request, GridNodeId node, Action<RdiQueryResult<ResolvedScopeFrame>> responseHandler, ProgressReporter progressReporter);

		void RequestScopeFrameCount(RdiReadScopeFrameCountRequest request, GridNodeId node, Action<RdiQueryResult<RdiResolvedScopeFrameCount>> responseHandler);
		
		void RequestScopeTables(RdiReadScopeTablesRequest request, GridNodeId node, Action<RdiQueryResult<RdiReadScopeTablesResponse>> responseHandler);

		void RequestDataPointValues(RdiReadDataValuesRequest request, GridNodeId node, Action<RdiQueryResult<RdiReadDataValuesResponse>> responseHandler, ProgressReporter progressReporter = null);
	}

	/// <summary>
	/// Adds a split snapshot and split storage root on top of the request methods.
	/// </summary>
	public interface IRdiLocalDataResolver : IRdiDataResolver
	{
		IRdiSplitSnapshot SplitSnapshot { get; }

		RdiSplitStorageRoot SplitStorageRoot { get; }
    }
}
