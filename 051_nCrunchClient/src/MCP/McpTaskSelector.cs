/*
 * Filters local processing tasks by a set of optional criteria, with one property for each
 * criterion. Matches checks each criterion that is set, and the task must pass all of them, so a
 * null property adds no condition. Durations are held as millisecond counts so they serialize to
 * JSON. The TimeSpan properties are non-serialized views that convert to and from those counts.
 * MapTaskType turns the concrete task class into an McpTaskType, and the TaskType check uses it.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Core.Grid;

namespace nCrunch.Client.MCP;

[Serializable]
public class McpTaskSelector
{
	[McpToolParameter("Exact processing task IDs to match.")]
	public Guid[] TaskIds { get; set; }

	[McpToolParameter("Processing task type to match.")]
	public McpTaskType? TaskType { get; set; }

	[McpToolParameter("Exact grid node name assigned to the task.")]
	public string GridNode { get; set; }

	[McpToolParameter("Resource names that must all be exclusively used by the task.")]
	public string[] ExclusivelyUsedResources { get; set; }

	[McpToolParameter("Resource names that must all be inclusively used by the task.")]
	public string[] InclusivelyUsedResources { get; set; }

	[McpToolParameter("Maximum task duration in milliseconds.")]
	public long? MaxDurationMilliseconds { get; set; }

	[McpToolParameter("Minimum task duration in milliseconds.")]
	public long? MinDurationMilliseconds { get; set; }

	[McpToolParameter("Current processing state to match.")]
	public TaskState? TaskState { get; set; }

	[McpToolParameter("Exact project name targeted by the task.")]
	public string ProjectName { get; set; }

	/// <summary>
	/// Reads and writes go through MaxDurationMilliseconds, so assigning null clears the bound and
	/// only the millisecond value reaches JSON.
	/// </summary>
	[JsonIgnore]
	public TimeSpan? MaxDuration
	{
		get => millisecondsToTimeSpan(MaxDurationMilliseconds);
		set => MaxDurationMilliseconds = timeSpanToMilliseconds(value);
	}

	[JsonIgnore]
	public TimeSpan? MinDuration
	{
		get => millisecondsToTimeSpan(MinDurationMilliseconds);
		set => MinDurationMilliseconds = timeSpanToMilliseconds(value);
	}

	public bool Matches(LocalProcessingTask task)
	{
		// An empty TaskIds array matches no task, because Any is false for every task.
		if (TaskIds != null && !TaskIds.Any(id => task.TaskId == id))
			return false;
		if (TaskType.HasValue && MapTaskType(task) != TaskType.GetValueOrDefault())
			return false;
		// The name is wrapped in a GridNodeId with a null first argument, so whether two nodes
		// match depends on GridNodeId's equality.
		if (GridNode != null && task.GridNodeToExecuteOn != new GridNodeId(null, GridNode))
			return false;
		// Each listed resource must be present on the task. An empty array passes every task.
		if (ExclusivelyUsedResources != null && ExclusivelyUsedResources.Any(r => !task.ResourcesUsed.ExclusivelyUsedResources.Contains(r)))
			return false;
		if (InclusivelyUsedResources != null && InclusivelyUsedResources.Any(r => !task.ResourcesUsed.InclusivelyUsedResources.Contains(r)))
			return false;
		// Both bounds are inclusive. With MaxDurationMilliseconds 500, a task lasting exactly 500
		// ms still matches.
		if (MaxDuration.HasValue && getTaskDuration(task) > MaxDuration)
			return false;
		if (MinDuration.HasValue && getTaskDuration(task) < MinDuration)
			return false;
		if (TaskState.HasValue && task.State != TaskState.GetValueOrDefault())
			return false;
		if (ProjectName != null && task.TargetComponent.DteName != ProjectName)
			return false;
		return true;
	}

	private TimeSpan getTaskDuration(LocalProcessingTask task)
	{
		// Finished tasks are judged by their actual processing time, and all others by their
		// expected time.
		return task.IsProcessed ? task.ProcessingTime : task.ExpectedExecutionTime;
	}

	private static TimeSpan? millisecondsToTimeSpan(long? milliseconds)
	{
		return milliseconds.HasValue ? TimeSpan.FromMilliseconds(milliseconds.Value) : null;
	}

	private static long? timeSpanToMilliseconds(TimeSpan? timeSpan)
	{
		// Convert.ToInt64 on a double rounds to the nearest whole number, with ties going to the
		// even value, so 2.5 ms becomes 2.
		return timeSpan.HasValue ? Convert.ToInt64(timeSpan.Value.TotalMilliseconds) : null;
	}

	public static McpTaskType MapTaskType(LocalProcessingTask task)
	{
		if (task is LocalBuildTask)
			return McpTaskType.Build;
		if (task is LocalAnalysisTask)
			return McpTaskType.Analysis;
		if (task is LocalTestExecutionTask)
			return McpTaskType.Test;
		// Any other task class throws, so a TaskType filter throws from Matches instead of
		// returning false.
		throw new ApplicationException("Unknown task type: " + task.GetType().FullName);
	}
}
