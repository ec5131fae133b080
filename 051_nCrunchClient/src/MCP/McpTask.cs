/*
 * JSON snapshot of one LocalProcessingTask for MCP tool results. The public constructor copies the
 * id, mapped type, duration, grid node, project name, resource names and state. It also fills a
 * test count when the task is a test execution task. The private JSON constructor lets
 * deserialization populate the private setters.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using nCrunch.Client.Processing;

namespace nCrunch.Client.MCP
{
	[Serializable]
	public class McpTask
	{
		[JsonConstructor]
		private McpTask()
		{
		}

		public McpTask(LocalProcessingTask task)
		{
			Id = task.TaskId;
			Type = McpTaskSelector.MapTaskType(task);
			// Processed tasks report their actual ProcessingTime and all others their
			// ExpectedExecutionTime, both as whole milliseconds.
			DurationMilliseconds = timeSpanToMilliseconds(task.IsProcessed ? task.ProcessingTime : task.ExpectedExecutionTime);
			GridNode = task.GridNodeToExecuteOn.ToString();
			ProjectName = task.TargetComponent.DteName;
			ExclusivelyUsedResources = task.ResourcesUsed.ExclusivelyUsedResources;
			InclusivelyUsedResources = task.ResourcesUsed.InclusivelyUsedResources;
			State = task.State;

			// Any other kind of task leaves TestCount at its default of 0.
			if (task is LocalTestExecutionTask)
			{
				TestCount = ((LocalTestExecutionTask)task).TestCount;
			}
		}

		[JsonProperty("id")]
		[McpToolResult("NCrunch processing task ID")]
		public Guid Id { get; private set; }

		[JsonProperty("type")]
		[JsonConverter(typeof(StringEnumConverter))]
		[McpToolResult("NCrunch processing task type (Build, Analysis, Test)")]
		public McpTaskType Type { get; private set; }

		[JsonProperty("durationMilliseconds")]
		[McpToolResult("Actual processing time for completed tasks, or expected execution time for pending tasks, in milliseconds.")]
		public long DurationMilliseconds { get; private set; }

		[JsonProperty("gridNode")]
		[McpToolResult("Grid node assigned to execute the task.  Can be '(local)'")]
		public string GridNode { get; private set; }

		[JsonProperty("projectName")]
		[McpToolResult("Project name targeted by the task.")]
		public string ProjectName { get; private set; }

		[JsonProperty("exclusivelyUsedResources")]
		[McpToolResult("Resource names exclusively used by the task")]
		public string[] ExclusivelyUsedResources { get; private set; }

		[JsonProperty("inclusivelyUsedResources")]
		[McpToolResult("Resource names inclusively used by the task")]
		public string[] InclusivelyUsedResources { get; private set; }

		[JsonProperty("state")]
		[JsonConverter(typeof(StringEnumConverter))]
		[McpToolResult("Current processing state of the task (Unprocessed, BeingProcessed, BeingProcessedButOutOfDate, ProcessingFailed, ProcessingSucceeded)")]
		public TaskState State { get; private set; }

		[JsonProperty("testCount")]
		[McpToolResult("Number of tests covered by the task when this is a test execution task")]
		public int TestCount { get; private set; }

		/// <summary>
		/// Convert.ToInt64 rounds TotalMilliseconds to the nearest integer, with ties going to the
		/// even number: 12.5 ms becomes 12, 13.5 ms becomes 14 and 12.6 ms becomes 13.
		/// </summary>
		private static long timeSpanToMilliseconds(TimeSpan timeSpan)
		{
			return Convert.ToInt64(timeSpan.TotalMilliseconds);
		}
	}
}
