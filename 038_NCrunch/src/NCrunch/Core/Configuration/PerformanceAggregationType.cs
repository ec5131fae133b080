/*
 * Ways to combine performance figures, used by ICrunchConfig's MarkerPerformanceAggregationType.
 */
namespace nCrunch.Core.Configuration
{
	public enum PerformanceAggregationType
	{
		Average,
		Sum,
		Max
	}
}
