/*
 * Maps a processing task's runtime type to the ProcessingTaskType stored in collected task events.
 * Each check tests exact type equality, not inheritance, so a subclass of a listed type, or any
 * unlisted type, yields Unknown; for the same reason the order of the checks never changes the
 * result.
 */
using nCrunch.Client.Processing;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using System;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
	public static class DataCollectorTaskTypeExtensions
	{
		public static ProcessingTaskType GetProcessingTaskType(this Type type)
		{
			if (type == typeof(LocalTestExecutionTask))
				return ProcessingTaskType.LocalTestExecutionTask;

			if (type == typeof(LocalAnalysisTask))
				return ProcessingTaskType.LocalAnalysisTask;

			if (type == typeof(LocalBuildTask))
				return ProcessingTaskType.LocalBuildTask;

			if (type == typeof(LocalProcessingTask))
				return ProcessingTaskType.LocalProcessingTask;

			if (type == typeof(AggregateOtherTask))
				return ProcessingTaskType.AggregateOtherTask;

			if (type == typeof(AggregateEngineInitialisationTask))
				return ProcessingTaskType.AggregateEngineInitialisationTask;

			if (type == typeof(GridNodeInitialisationTask))
				return ProcessingTaskType.GridNodeInitialisationTask;

			return ProcessingTaskType.Unknown;
		}
	}
}
