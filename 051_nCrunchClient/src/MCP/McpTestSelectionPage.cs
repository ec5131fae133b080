/*
 * Packs one window of a sorted ID list into a JSON page. Create checks the paging bounds and then
 * builds McpTest results only for the IDs inside the window.
 */
using System;
using Newtonsoft.Json;
using nCrunch.Client.Model;

namespace nCrunch.Client.MCP;

public class McpTestSelectionPage
{
	[JsonProperty("totalCount")]
	public int TotalCount { get; set; }

	[JsonProperty("startIndex")]
	public int StartIndex { get; set; }

	[JsonProperty("maxCount")]
	public int MaxCount { get; set; }

	[JsonProperty("tests")]
	public McpTest[] Tests { get; set; }

	public static McpTestSelectionPage Create(string[] sortedTestIds, Func<string, McpTest> projectTest, int startIndex, int maxCount)
	{
		McpTestSelectionState.ValidatePaging(startIndex, maxCount);
		return new McpTestSelectionPage
		{
			TotalCount = sortedTestIds.Length,
			StartIndex = startIndex,
			MaxCount = maxCount,
			Tests = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(sortedTestIds, startIndex), maxCount), projectTest))
		};
	}
}
