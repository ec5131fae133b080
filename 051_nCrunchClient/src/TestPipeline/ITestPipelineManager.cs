/*
 * Exposes a single operation that stops test pipeline processing.
 */
namespace nCrunch.Client.TestPipeline
{
	public interface ITestPipelineManager
	{
		void StopProcessing();
	}
}
