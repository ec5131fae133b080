/*
 * Builds a JSON snapshot of a ModelTest for MCP tool results. The constructor copies every value
 * when the object is made, so later changes to the model are not reflected. What the last-run
 * fields contain depends on whether the test has run. The private constructor lets Json.NET create
 * instances for deserialization. McpTestSelection bundles the result of setting a selection: the
 * match count, a sample and warnings.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.Client.MCP;

[Serializable]
public class McpTest
{
	/// <summary>
	/// This is a backing field so the setter can convert assigned times to UTC.
	/// </summary>
	private DateTime? _lastRunTime;

	[JsonConstructor]
	// ReSharper disable once UnusedMember.Local
	private McpTest() { }

	public McpTest(ModelTest test)
	{
		Id = test.TestName.UniqueId;
		FullName = test.LongDisplayName;
		FullMethodName = GetFullMethodName(test);
		FixtureName = test.Fixture;
		ProjectName = test.ModelComponent.DteName;
		Categories = test.DiscoveryData.Categories;
		ExclusivelyUsedResources = test.DiscoveryData.ExclusivelyUsesResources;
		InclusivelyUsedResources = test.DiscoveryData.InclusivelyUsesResources;
		IsExplicit = test.DiscoveryData.IsExplicit;
		IsPinned = test.IsPinned;
		IsImpacted = test.IsImpactedByActual;
		HasOutdatedResult = test.IsOutOfDate.Value;
		IsIgnored = test.IsIgnored;
		// A test that has run reports its real result, node and execution time. Otherwise the
		// result is NotRun, LastRunTime and RunOnGridNode stay null, and the duration comes from
		// the execution time hint.
		if (test.HasRun)
		{
			LastRunTime = test.ExecutionOutput.LastRun;
			// IsPass can only map to Pass or Fail here, so any non-passing outcome is reported as
			// Fail.
			LastRunResult = test.ExecutionOutput.IsPass ? McpTestResult.Pass : McpTestResult.Fail;
			RunOnGridNode = test.ExecutionOutput.ExecutedOnNode.ToString();
			ExecutionDurationMilliseconds = timeSpanToMilliseconds(test.ExecutionOutput.ExecutionTime);
		}
		else
		{
			LastRunResult = McpTestResult.NotRun;
			ExecutionDurationMilliseconds = timeSpanToMilliseconds(test.ExecutionTimeHint);
		}
	}

	[JsonProperty("id")]
	[McpToolResult("NCrunch unique test ID")]
	public string Id { get; private set; }

	[JsonProperty("fullName")]
	[McpToolResult("Full test name as displayed by NCrunch")]
	public string FullName { get; private set; }

	[JsonProperty("fullMethodName")]
	[McpToolResult("Fully qualified source method name, for example My.Project.Namespace.TestClass.Test03, or null when no source method is available", IsNullable = true)]
	public string FullMethodName { get; private set; }

	[JsonProperty("fixtureName")]
	[McpToolResult("Fixture or test class name")]
	public string FixtureName { get; private set; }

	[JsonProperty("projectName")]
	[McpToolResult("Name of project containing the test")]
	public string ProjectName { get; private set; }

	[JsonProperty("categories")]
	[McpToolResult("Category names assigned to the test")]
	public string[] Categories { get; private set; }

	[JsonProperty("exclusivelyUsedResources")]
	[McpToolResult("Names of resources exclusively used by the test")]
	public string[] ExclusivelyUsedResources { get; private set; }

	[JsonProperty("inclusivelyUsedResources")]
	[McpToolResult("Names of resources inclusively used by the test")]
	public string[] InclusivelyUsedResources { get; private set; }

	[JsonProperty("lastRunTime")]
	[McpToolResult("UTC date/time when the test was last run, or null when it has not run")]
	public DateTime? LastRunTime
	{
		get => _lastRunTime;
		// ToUniversalTime converts values of Local kind and also values of Unspecified kind,
		// treating the latter as local time. Values already in UTC are unchanged.
		private set => _lastRunTime = value?.ToUniversalTime();
	}

	[JsonProperty("lastRunResult")]
	[McpToolResult("Last known result of the test")]
	[JsonConverter(typeof(StringEnumConverter))]
	public McpTestResult LastRunResult { get; private set; }

	[JsonProperty("isExplicit")]
	[McpToolResult("Whether the test is marked as explicit")]
	public bool IsExplicit { get; private set; }

	[JsonProperty("isPinned")]
	[McpToolResult("Whether the test is pinned by the user")]
	public bool IsPinned { get; private set; }

	[JsonProperty("isImpacted")]
	[McpToolResult("Whether the test has been impacted by code changes since it was last run")]
	public bool IsImpacted { get; private set; }

	[JsonProperty("hasOutdatedResult")]
	[McpToolResult("Whether the test result is out of date and the test needs to be re-run")]
	public bool HasOutdatedResult { get; private set; }

	[JsonProperty("isIgnored")]
	[McpToolResult("Whether the test is specifically ignored by NCrunch")]
	public bool IsIgnored { get; private set; }

	[JsonProperty("runOnGridNode")]
	[McpToolResult("Grid node that last ran the test, or null when it has not run", IsNullable = true)]
	public string RunOnGridNode { get; private set; }

	[JsonProperty("executionDurationMilliseconds")]
	[McpToolResult("Last execution duration, or estimated duration when the test has not run, in milliseconds.")]
	public long? ExecutionDurationMilliseconds { get; private set; }

	/// <summary>
	/// Returns null when there is no signature or method name, and the bare method name when the
	/// class name is empty. Otherwise it joins the two with a dot, so "My.Ns.TestClass" and
	/// "Test03" give "My.Ns.TestClass.Test03".
	/// </summary>
	internal static string GetFullMethodName(ModelTest test)
	{
		var methodSignature = test.DiscoveryData.ClassMethod;
		if (methodSignature == null || methodSignature.MethodName is null)
			return null;
		if (String.IsNullOrEmpty(methodSignature.ClassNameWithNamespace))
			return methodSignature.MethodName;
		return $"{methodSignature.ClassNameWithNamespace}.{methodSignature.MethodName}";
	}

	private static long? timeSpanToMilliseconds(TimeSpan? timeSpan)
	{
		// Rounds to the nearest whole millisecond, with ties going to the even value.
		return timeSpan.HasValue ? Convert.ToInt64(timeSpan.Value.TotalMilliseconds) : null;
	}
}

public class McpTestSelection
{
	[JsonProperty("matchedCount")]
	public int MatchedCount { get; set; }

	/// <summary>
	/// Sample holds at most five tests, while MatchedCount gives the full number matched.
	/// </summary>
	[JsonProperty("sample")]
	public McpTest[] Sample { get; set; }

	[JsonProperty("warnings")]
	public string[] Warnings { get; set; }
}
