/*
 * Defines the JSON result for reading a page of a source file: the line count before paging plus
 * one entry per returned line, each with coverage, exception and timing figures.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    [System.Serializable]
    public class McpFileDetails
    {
        /// <summary>
        /// The public parameterless constructor lets Json.NET create the object and then set each
        /// property.
        /// </summary>
        [JsonConstructor]
        public McpFileDetails()
        {
        }

        [JsonProperty("totalLineCount")]
        [McpToolResult("Total number of lines in the source file before paging is applied")]
        public int TotalLineCount { get; set; }

        /// <summary>
        /// Holds only the requested page, so its length can be smaller than TotalLineCount.
        /// </summary>
        [JsonProperty("lines")]
        [McpToolResult("Lines of code or text contained in the file, along with performance and coverage data")]
        public McpFileLine[] Lines { get; set; }
    }

    [System.Serializable]
    public class McpFileLine
    {
        [JsonConstructor]
        public McpFileLine()
        {
        }

        /// <summary>
        /// One-based, so the first line of a file is 1, not 0.
        /// </summary>
        [JsonProperty("lineNumber")]
        [McpToolResult("Source file number (not zero based)")]
        public int LineNumber { get; set; }

        [JsonProperty("exceptionCount")]
        [McpToolResult("Number of test runtime exceptions occuring on this line")]
        public int ExceptionCount { get; set; }

        [JsonProperty("isCode")]
        [McpToolResult("True if this line is considered compiled source code and is able to have coverage data")]
        public bool IsCode { get; set; }

        /// <summary>
        /// Nullable, so a line can report no coverage figure at all, which is different from zero
        /// covering tests.
        /// </summary>
        [JsonProperty("coveringTestCount")]
        [McpToolResult("Count of tests covering this line")]
        public int? CoveringTestCount { get; set; }

        /// <summary>
        /// The three timings are nullable whole milliseconds; maximum and average are taken over
        /// the covering tests, and the total sums them all.
        /// </summary>
        [JsonProperty("maxExecutionTimeMilliseconds")]
        [McpToolResult("The most amount of time spent executing this line out of all tests that cover it")]
        public long? MaxExecutionTimeMilliseconds { get; set; }

        [JsonProperty("averageExecutionTimeMilliseconds")]
        [McpToolResult("The average amount of time spent executing this line out of all tests that cover it")]
        public long? AverageExecutionTimeMilliseconds { get; set; }

        [JsonProperty("totalExecutionTimeMilliseconds")]
        [McpToolResult("The total time spent executing this line over all covering tests")]
        public long? TotalExecutionTimeMilliseconds { get; set; }

        [JsonProperty("lineText")]
        [McpToolResult("The text for this line of code")]
        public string LineText { get; set; }
    }
}
