/*
 * Reports, as one JSON object, a source line with its place and trimmed text, how many covering
 * tests pass or fail with current or out-of-date results, and the time those tests spent on it;
 * the JsonProperty strings fix the output keys.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// Execution times and test counts of the tests covering one source line.
    /// </summary>
    public class McpLinePerformanceLine
    {
        [JsonProperty("projectName")]
        [McpToolResult("Name of the project containing the line")]
        public string ProjectName { get; set; }

        [JsonProperty("filePath")]
        [McpToolResult("Absolute path of the source file")]
        public string FilePath { get; set; }

        /// <summary>
        /// Line numbers start at 1, as in the lineNumber of exception frames.
        /// </summary>
        [JsonProperty("lineNumber")]
        [McpToolResult("One-based line number")]
        public int LineNumber { get; set; }

        [JsonProperty("lineText")]
        [McpToolResult("Trimmed source text of the line")]
        public string LineText { get; set; }

        /// <summary>
        /// Counts only tests that have results; the four counts below split tests by pass or fail
        /// and by whether the result is up to date.
        /// </summary>
        [JsonProperty("coveringTestCount")]
        [McpToolResult("Number of tests with results covering the line")]
        public int CoveringTestCount { get; set; }

        [JsonProperty("currentPassingTestCount")]
        [McpToolResult("Covering tests passing with an up-to-date result")]
        public int CurrentPassingTestCount { get; set; }

        [JsonProperty("currentFailingTestCount")]
        [McpToolResult("Covering tests failing with an up-to-date result")]
        public int CurrentFailingTestCount { get; set; }

        [JsonProperty("outOfDatePassingTestCount")]
        [McpToolResult("Covering tests passing with an out-of-date result")]
        public int OutOfDatePassingTestCount { get; set; }

        [JsonProperty("outOfDateFailingTestCount")]
        [McpToolResult("Covering tests failing with an out-of-date result")]
        public int OutOfDateFailingTestCount { get; set; }

        /// <summary>
        /// Held as a long, so a sum past the int range (about 24.8 days of milliseconds) still
        /// fits.
        /// </summary>
        [JsonProperty("totalExecutionTimeMilliseconds")]
        [McpToolResult("Sum of the time spent on the line by the covering tests")]
        public long TotalExecutionTimeMilliseconds { get; set; }

        [JsonProperty("maxExecutionTimeMilliseconds")]
        [McpToolResult("Longest time spent on the line by one covering test")]
        public long MaxExecutionTimeMilliseconds { get; set; }

        /// <summary>
        /// Held as a double so a fraction survives: 10 ms over 4 tests gives 2.5.
        /// </summary>
        [JsonProperty("averageExecutionTimeMilliseconds")]
        [McpToolResult("Average time spent on the line per covering test")]
        public double AverageExecutionTimeMilliseconds { get; set; }
    }
}
