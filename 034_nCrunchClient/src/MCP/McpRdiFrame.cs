/*
 * Result of a frame selection: one recorded invocation or loop iteration of one test, with
 * navigation IDs for its enclosing frame, caller and callees, and the lines it executed.
 * McpRdiFrameMapper.Map fills it. When no frame is selected, Map leaves every frame ID null and
 * both arrays empty rather than null, so callers can iterate them without a null check. Every ID
 * is a BASE64 string from McpRdiIdentifier and must be passed back unchanged, since decoding
 * rejects any other form.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    public class McpRdiFrame
    {
        [JsonProperty("testName")]
        [McpToolResult("Friendly name of the one test whose recorded invocation is displayed, even when multiple tests were searched; null when no test recording could be loaded.", IsNullable = true)]
        public string TestName { get; set; }

        [JsonProperty("sourceFilePath")]
        [McpToolResult("Absolute source document path, if available.", IsNullable = true)]
        public string SourceFilePath { get; set; }

        /// <summary>
        /// Built by joining, one per line, the presentation message with the warnings and
        /// call-marker errors of this frame and of every frame nested inside it, with empty and
        /// repeated entries dropped.
        /// </summary>
        [JsonProperty("message")]
        [McpToolResult("Recording availability, collection limits, filtering problems and nested-frame warnings; empty when there is nothing to report. Read this when no frame is returned or before treating results as complete.")]
        public string Message { get; set; }

        [JsonProperty("scopeFrameId")]
        [McpToolResult("Opaque BASE64 ID of this frame in the displayed test; pass to SelectRDIFrame scopeFrameId to revisit it. Null means no frame is available: read message and check the source location, filters and recording prerequisites.", IsNullable = true)]
        public string ScopeFrameId { get; set; }

        /// <summary>
        /// For a nested frame, Map replaces the presentation's count with the number of sibling
        /// frames of the same scope under the parent. For example, three iterations of one loop
        /// give 3, and the second iteration has index 1.
        /// </summary>
        [JsonProperty("totalFrameCount")]
        [McpToolResult("Number of matching method invocations in the queried tests, or matching retained sibling iterations for a selected loop. Applies to this result scope, not necessarily the whole test selection.")]
        public uint TotalFrameCount { get; set; }

        [JsonProperty("selectedFrameIndex")]
        [McpToolResult("Zero-based index of the displayed invocation or loop iteration within totalFrameCount; not a source-line index.")]
        public uint SelectedFrameIndex { get; set; }

        /// <summary>
        /// Encoded from the selected frame's parent identifier; Encode turns a null identifier into
        /// null, which is how this field becomes null.
        /// </summary>
        [JsonProperty("parentFrameId")]
        [McpToolResult("Opaque enclosing-frame ID; pass to SelectRDIFrame scopeFrameId to leave a loop. Null for an outer method frame.", IsNullable = true)]
        public string ParentFrameId { get; set; }

        [JsonProperty("callerFrameId")]
        [McpToolResult("Opaque caller-frame ID; pass to SelectRDIFrame scopeFrameId to inspect the recorded caller. Null when caller navigation is unavailable.", IsNullable = true)]
        public string CallerFrameId { get; set; }

        [JsonProperty("selectedTestCount")]
        [McpToolResult("Number of executable tests in the current test selection, not the number with usable recordings.")]
        public int SelectedTestCount { get; set; }

        [JsonProperty("aggregationTestCount")]
        [McpToolResult("Number of selected tests considered for this frame query. May be capped by maxTests; navigation by ID concerns one test. Does not establish that every considered test had a recording.")]
        public int AggregationTestCount { get; set; }

        [JsonProperty("unexecutedDataPoints")]
        [McpToolResult("Data points not reached in this frame. Their IDs can be used to search other recorded executions with GetDataPointValues; absence here is not proof they were never executed in other frames.")]
        public McpRdiDataPoint[] UnexecutedDataPoints { get; set; }

        /// <summary>
        /// Holds one entry per control-flow path, plus lines added afterwards for values or nested
        /// frames that have no path on their line. These added lines are appended at the end, so
        /// the array is not sorted by line number.
        /// </summary>
        [JsonProperty("executedLines")]
        [McpToolResult("This frame's own recorded control-flow lines, values and loop-group references, not recursively expanded calls or iterations. Use nextLineNumber and navigation IDs to follow execution.")]
        public McpRdiLine[] ExecutedLines { get; set; }
    }
}
