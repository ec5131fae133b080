/*
 * Lists the kinds of processing task as numbered values. Each member has an explicit number, so
 * reordering the list does not change any member's value.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
	public enum ProcessingTaskType
	{
		LocalBuildTask					= 0,
		LocalAnalysisTask				= 1,
		LocalTestExecutionTask			= 2,
		LocalProcessingTask				= 3,
		GridNodeDisconnectedTask		= 4,
		AggregateTaskBase				= 5,
		Unknown							= 6,
		AggregateOtherTask				= 7,
		AggregateEngineInitialisationTask = 8,
		GridNodeInitialisationTask		= 9
	}
}
