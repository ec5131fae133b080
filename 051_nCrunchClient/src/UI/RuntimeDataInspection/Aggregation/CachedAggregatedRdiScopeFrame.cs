/*
 * Pairs a resolved scope frame with the test it came from; both values are set once in the
 * constructor.
 */
using nCrunch.Client.Model;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection.Aggregation
{
	public class CachedAggregatedRdiScopeFrame
	{
		public CachedAggregatedRdiScopeFrame(ResolvedScopeFrame frame, ModelTest test)
		{
			Frame = frame;
			Test = test;
		}
		public ResolvedScopeFrame Frame { get; }

		public ModelTest Test { get; }
	}
}
