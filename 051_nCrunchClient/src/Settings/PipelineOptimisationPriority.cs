/*
 * Two members numbered by declaration order: Responsiveness is 0 and so the default value,
 * Throughput is 1.
 */
namespace nCrunch.Client.Settings
{
	public enum PipelineOptimisationPriority
	{
		Responsiveness,
		Throughput,
	}
}
