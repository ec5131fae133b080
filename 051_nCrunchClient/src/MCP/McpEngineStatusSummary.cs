/*
 * Carries one snapshot of engine, task, test and grid counters.
 * McpEngineWatcher.CreateStatusSummary fills it in a single object initializer, and an MCP tool
 * returns it as JSON. The properties have public setters and no logic, so each value is only as
 * current as the moment that method read its services.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    public class McpEngineStatusSummary
    {
        /// <summary>
        /// Holds the name of an McpEngineState value (Idle, Running, Starting or ShuttingDown) from
        /// the watcher's state rules.
        /// </summary>
        [JsonProperty("currentState")]
        [McpToolResult("Current NCrunch engine state.")]
        public string CurrentState { get; set; }

        [JsonProperty("solutionFilePath")]
        [McpToolResult("Loaded solution file path.", IsNullable = true)]
        public string SolutionFilePath { get; set; }

        [JsonProperty("loadedProjectCount")]
        [McpToolResult("Number of projects loaded by the engine.")]
        public int LoadedProjectCount { get; set; }

        /// <summary>
        /// Counted once per component with
        /// McpBuildMessageFilter.ProjectContainsReportableBuildErrors, so this is a number of
        /// projects, not of individual errors.
        /// </summary>
        [JsonProperty("buildFailureCount")]
        [McpToolResult("Number of loaded projects with project-load, build or analysis errors currently reportable through GetBuildErrors.")]
        public int BuildFailureCount { get; set; }

        /// <summary>
        /// Processed and unprocessed counts split the queue by each task's IsProcessed flag, so
        /// together they equal the number of tasks in the queue.
        /// </summary>
        [JsonProperty("processedTaskCount")]
        [McpToolResult("Number of processing tasks completed by the engine.")]
        public int ProcessedTaskCount { get; set; }

        [JsonProperty("tasksInProgressCount")]
        [McpToolResult("Number of processing tasks currently in progress.")]
        public int TasksInProgressCount { get; set; }

        [JsonProperty("unprocessedTaskCount")]
        [McpToolResult("Number of processing tasks waiting to be executed.")]
        public int UnprocessedTaskCount { get; set; }

        /// <summary>
        /// Converted from the status indicator's TimeRemaining, rounded to whole milliseconds and
        /// floored at zero, so a negative estimate is reported as 0.
        /// </summary>
        [JsonProperty("expectedTimeToClearWorkMilliseconds")]
        [McpToolResult("Approximate time in milliseconds until the engine is expected to have cleared all current work.")]
        public long ExpectedTimeToClearWorkMilliseconds { get; set; }

        /// <summary>
        /// Passing and failing both require a test that has run and is not out of date; tests that
        /// never ran or are out of date count as unexecuted instead. A current test whose output is
        /// neither pass nor fail falls in none of the three, so they need not add up to
        /// TotalTestCount.
        /// </summary>
        [JsonProperty("passingTestCount")]
        [McpToolResult("Number of executable tests with passing results. Fixture aggregate nodes are excluded.")]
        public int PassingTestCount { get; set; }

        [JsonProperty("failingTestCount")]
        [McpToolResult("Number of executable tests with failing results. Fixture aggregate nodes are excluded.")]
        public int FailingTestCount { get; set; }

        [JsonProperty("totalTestCount")]
        [McpToolResult("Total number of loaded executable tests. Fixture aggregate nodes are excluded.")]
        public int TotalTestCount { get; set; }

        /// <summary>
        /// Pinned and impacted counts cover all executable tests, whether or not they have run.
        /// </summary>
        [JsonProperty("pinnedTestCount")]
        [McpToolResult("Number of executable tests pinned by the user. Fixture aggregate nodes are excluded.")]
        public int PinnedTestCount { get; set; }

        [JsonProperty("unexecutedTestCount")]
        [McpToolResult("Number of loaded executable tests that have not been executed. Fixture aggregate nodes are excluded.")]
        public int UnexecutedTestCount { get; set; }

        [JsonProperty("impactedTestCount")]
        [McpToolResult("Number of executable tests currently impacted by code changes. Fixture aggregate nodes are excluded.")]
        public int ImpactedTestCount { get; set; }

        /// <summary>
        /// Filled with the same in-progress task count as TasksInProgressCount, not a separate
        /// measure of threads.
        /// </summary>
        [JsonProperty("activeThreads")]
        [McpToolResult("Number of active processing threads.")]
        public int ActiveThreads { get; set; }

        [JsonProperty("connectedGridNodes")]
        [McpToolResult("Number of connected NCrunch grid nodes.")]
        public int ConnectedGridNodes { get; set; }

        /// <summary>
        /// Configured comes from the grid client's full node list, connected from its active nodes,
        /// and enabled from GetTotalNodeCount.
        /// </summary>
        [JsonProperty("configuredGridNodes")]
        [McpToolResult("Number of configured NCrunch grid nodes, including disabled or disconnected nodes.")]
        public int ConfiguredGridNodes { get; set; }

        [JsonProperty("enabledGridNodes")]
        [McpToolResult("Number of configured NCrunch grid nodes that are enabled.")]
        public int EnabledGridNodes { get; set; }

        [JsonProperty("gridConnectionsInProgress")]
        [McpToolResult("Whether any NCrunch grid node connections are currently being established.")]
        public bool GridConnectionsInProgress { get; set; }

        [JsonProperty("gridProcessingCapacity")]
        [McpToolResult("Total processing thread capacity currently available from connected grid nodes.")]
        public int GridProcessingCapacity { get; set; }

        [JsonProperty("localProcessingAllowed")]
        [McpToolResult("Whether this engine is currently permitted to process work locally.")]
        public bool LocalProcessingAllowed { get; set; }
    }
}
