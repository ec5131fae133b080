/*
 * Declares one read-only boolean, IsIDEBuildInProgress, that implementers expose for callers to
 * query.
 */
namespace nCrunch.Core
{
	public interface IHostingEnvironment
	{
		bool IsIDEBuildInProgress { get; }
	}
}
