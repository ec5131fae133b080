/*
 * Holds one test's requested scopes and filters and tracks a frame-count query for that test
 * through three states: not sent, pending and complete.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection.Aggregation
{
	public class RdiAggregatedTest
	{
		public ModelTest Test { get; }

		public RdiRequestedScope[] Scopes { get; }

		public RdiDataPointExpandedFilter[] Filters { get; }

		public RdiAggregatedTest(ModelTest test, RdiRequestedScope[] scopes, RdiDataPointExpandedFilter[] filters)
		{
			Test = test;
			Scopes = scopes;
			Filters = filters;
			FrameCountSubRequestId = Guid.Empty;
		}

		public Guid FrameCountSubRequestId { get; set; }

		public uint? FrameCount { get; set; }
		public uint? UnfilteredFrameCount { get; set; }
		public string ErrorMessage { get; set; }

		public bool FrameCountQueryIsComplete
		{
			// Either a count or an error ends the query; with neither set, the query is still
			// pending.
			get { return FrameCount != null || ErrorMessage != null; }
		}

		public bool FrameCountQueryPerformed
		{
			// An empty GUID means no sub-request was ever issued.
			get { return FrameCountQueryIsComplete || FrameCountSubRequestId != Guid.Empty; }
		}

		public override string ToString()
		{
			return Test.ToString();
		}
	}
}
