/*
 * Result of a task fetch: a task or none, plus a flag for planned-only execution. Null holds no
 * task and no flag.
 */
namespace nCrunch.Client.Processing
{
	public struct TaskFetchResult
	{
		public static readonly TaskFetchResult Null = new TaskFetchResult( null, false );

		public TaskFetchResult( LocalProcessingTask task, bool plannedExecutionOnly = false )
		{
			Task = task;
			PlannedExecutionOnly = plannedExecutionOnly;
		}

		public LocalProcessingTask Task { get; }
		public bool PlannedExecutionOnly { get; }
		/// <summary>
		/// A default(TaskFetchResult) also counts as null, since its Task is null.
		/// </summary>
		public bool IsNull => Task == null;
	}
}
