/*
 * Exposes NCrunch engine operations as MCP tools. GetToolDefinitions reflects the attributed
 * methods of this class and of McpSelectionControlSurface, and a selection-surface tool replaces
 * any same-named tool here; CallTool then dispatches a call by name to the matching instance. Most
 * tool methods check their arguments on the calling thread, then read the model or request engine
 * changes inside a lambda run through McpCoreThread.Execute or
 * QueuedActionHandler.SwitchToCoreThreadFromNonUIThread. Results and error messages are captured
 * in locals and checked once that call returns. Engine changes are requested by publishing events
 * through EventRouter, and paged tools sort their full result before applying Skip/Take, with a
 * default page size of 100.
 */
using Newtonsoft.Json.Linq;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.MetricsTree;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Threading;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// Each instance owns one engine watcher and one selection surface, both created in the
    /// constructor, so the state they keep lasts as long as this object; the remaining helpers are
    /// static and work only on the model store passed to them or fetched from ServiceLocator.
    /// </summary>
    public class McpControlSurface
    {
        private readonly McpSessionManager _sessionManager;
        private const int DefaultRunTestTimeoutInMilliseconds = 5 * 60 * 1000;
        private const int DefaultTestDiscoveryTimeoutInMilliseconds = 5 * 60 * 1000;
        /// <summary>
        /// Shared by GetEngineStatusSummary and WaitForEngineWorkCompleted.
        /// BeginWaitingForWorkCompleted is only called on the core thread, while
        /// WaitForWorkCompleted blocks the MCP calling thread.
        /// </summary>
        private readonly McpEngineWatcher _engineWatcher;
        /// <summary>
        /// Target instance for every tool declared on McpSelectionControlSurface; CallTool routes
        /// those names here instead of to this object.
        /// </summary>
        private readonly McpSelectionControlSurface _selectionSurface;

        public McpControlSurface()
        {
            _engineWatcher = new McpEngineWatcher();
            // The selection surface is given a reference to this instance at construction, so it
            // must be created after any fields it might read from this object.
            _selectionSurface = new McpSelectionControlSurface(this);
            _sessionManager = ServiceLocator.TryGet<McpSessionManager>();
        }

        /// <summary>
        /// Builds the tool list from GetType(), the runtime type, plus the selection surface type.
        /// Any name present in both is taken only from the selection surface: if both declared a
        /// tool called X, the X from this class is filtered out and the selection X appears after
        /// all remaining tools of this class in the returned array.
        /// </summary>
        public McpToolDefinition[] GetToolDefinitions()
        {
            var reflector = new McpToolReflector();
            var definitions = reflector.GetToolDefinitions(GetType());
            var selectionDefinitions = reflector.GetToolDefinitions(typeof(McpSelectionControlSurface));

            // Holds the names that the selection surface supplies; it is used only to drop
            // same-named tools of this class so that each name appears once in the merged list.
            var replacedNames = new HashSet<string>(
                selectionDefinitions.Select(t => t.Name));

            return definitions
                .Where(t => !replacedNames.Contains(t.Name))
                .Concat(selectionDefinitions)
                .ToArray();
        }

        /// <summary>
        /// Looks the name up in the merged list first, so an unknown name fails with a
        /// UserException before anything is invoked. The selection definitions are then reflected a
        /// second time to decide which instance handles the call, which keeps that routing
        /// consistent with the replacement rule in GetToolDefinitions.
        /// </summary>
        public McpToolCallResult CallTool(string name, JObject arguments)
        {
            var reflector = new McpToolReflector();

            var definition = GetToolDefinitions()
                .FirstOrDefault(t => t.Name == name);

            if (definition == null)
                throw new UserException("Unknown MCP tool: " + name);

            var selectionDefinitions = reflector.GetToolDefinitions(typeof(McpSelectionControlSurface));

            if (selectionDefinitions.Any(t => t.Name == name))
            {
                // On the selection path, arguments are checked against the merged definition's
                // schema before the call, and a null argument object is replaced by an empty
                // JObject so that required-parameter checks still run. The null value itself is
                // still what gets passed to CallTool.
                McpToolReflector.ValidateArguments(arguments ?? new JObject(), definition.InputSchema);
                return reflector.CallTool(_selectionSurface, name, arguments);
            }

            return reflector.CallTool(this, name, arguments);
        }
        /// <summary>
        /// Carries no McpTool attribute, unlike the tool methods below; it only publishes
        /// ShuttingDownEvent and does not wait for any handler.
        /// </summary>
        public void Shutdown()
            => EventRouter.Publish(new ShuttingDownEvent());

        /// <summary>
        /// Works in two core-thread passes. The first collects matching tests, records diagnostic
        /// counts, snapshots the IDs of existing test execution tasks and then asks
        /// ModelTestExecutor to queue the tests. The second finds the tasks that hold any selected
        /// test and were not already finished before the request. An empty match and an empty
        /// queued result both end in a UserException, each with its own message.
        /// </summary>
        [McpTool("Queues already loaded/discovered tests matching the supplied selector and returns the IDs of queued test tasks. This does not load projects or discover tests; wait for NCrunch to finish loading/building the project graph before retrying.")]
        [return: McpToolResult("IDs of queued NCrunch test execution tasks.")]
        public Guid[] RunTests(
            [McpToolParameter("Filters used to select already loaded/discovered tests. If no selector properties are supplied, all currently loaded tests are selected.")]
            McpTestSelector testsToRun)
        {
            // A null selector becomes an empty one, which selects every loaded test, as the
            // parameter description states.
            if (testsToRun == null)
                testsToRun = new McpTestSelector();

            // These locals carry data across both core-thread lambdas and the checks between them,
            // so they must be declared outside the lambdas.
            var errorMessage = (string)null;
            var matchedTestCount = 0;
            var fixtureCount = 0;
            var ignoredCount = 0;
            var projectLoadErrorCount = 0;
            var missingFrameworkCount = 0;
            HashSet<TestName> selectedTestIds = null;
            HashSet<Guid> taskIdsBeforeRequest = null;
            HashSet<Guid> pendingTaskIdsBeforeRequest = null;
            Guid[] queuedTaskIds = null;

            McpCoreThread.Execute(() =>
            {
                testsToRun?.ValidateSelection();

                var matchedTests = new List<ModelTest>();

                foreach (var test in ServiceLocator.Get<IModelDataStore>().AllTests)
                {
                    if (testsToRun.Matches(test))
                        matchedTests.Add(test);
                }

                // Computed before queuing and used only in the message thrown when no task could
                // be found; for example, 3 matches that are all fixture aggregates give
                // fixtureCount 3, which hints at why nothing was queued.
                matchedTestCount = matchedTests.Count;
                fixtureCount = matchedTests.Count(t => t.TestName.IsFixtureTest);
                ignoredCount = matchedTests.Count(t => t.IsIgnored);
                projectLoadErrorCount = matchedTests.Count(t => t.SnapshotComponent.LoadErrors.Count > 0);
                missingFrameworkCount = matchedTests.Count(t => t.DiscoveryData.TestFrameworkName == null);

                // With no match, the base message is refined from the queue: an empty queue means
                // no project work has happened yet, and any unprocessed LocalBuildTask or
                // LocalAnalysisTask means discovery may still be running. Otherwise the base
                // message stands.
                if (matchedTests.Count == 0)
                {
                    errorMessage = "No tests were found matching the specified selector.";

                    var tasks = ServiceLocator.Get<IProcessingQueue>();

                    if (tasks.Tasks.Count == 0)
                    {
                        errorMessage = "No tests were found matching the specified selector.  NCrunch has not loaded any projects yet. Use WaitForEngineWorkCompleted and GetTestDetails, then retry once the intended test is present.";
                    }
                    else if (tasks.Tasks.Any(t => (t is LocalBuildTask || t is LocalAnalysisTask) && !t.IsProcessed))
                    {
                        errorMessage = "No tests were found matching the specified selector.  NCrunch still has unprocessed build or analysis tasks, so test discovery may not have reached the target yet. Use WaitForEngineWorkCompleted and GetTestDetails, then retry once the intended test is present.";
                    }

                    // Returning here skips queuing entirely, and errorMessage is thrown once the
                    // core-thread call has come back.
                    return;
                }

                // Test names, not model objects, are kept so the second pass can match them
                // against each task's TestIdsToExecute.
                selectedTestIds = matchedTests.Select(t => t.TestName).ToHashSet();

                var existingTasks = ServiceLocator.Get<IProcessingQueue>()
                    .Tasks
                    .OfType<LocalTestExecutionTask>()
                    .ToArray();

                // Both snapshots must be taken before ExecuteTests runs; without them the second
                // pass could not tell tasks created by this request from older ones.
                taskIdsBeforeRequest = existingTasks
                    .Select(t => t.TaskId)
                    .ToHashSet();

                pendingTaskIdsBeforeRequest = existingTasks
                    .Where(t => !t.IsProcessed)
                    .Select(t => t.TaskId)
                    .ToHashSet();

                var progressManager = new ModelTestExecutor();
                progressManager.ExecuteTests(matchedTests, false, false, null);
            });

            if (errorMessage != null)
                throw new UserException(errorMessage);

            // A task is reported when it holds a selected test and is unprocessed now, was still
            // pending before the request, or did not exist before. For example, a task that had
            // already finished before the call is left out, while a new task that has already
            // finished by now is kept because its ID is missing from taskIdsBeforeRequest.
            McpCoreThread.Execute(() =>
            {
                queuedTaskIds = ServiceLocator.Get<IProcessingQueue>()
                    .Tasks
                    .OfType<LocalTestExecutionTask>()
                    .Where(t => t.TestIdsToExecute.Any(selectedTestIds.Contains))
                    .Where(t => !t.IsProcessed || pendingTaskIdsBeforeRequest.Contains(t.TaskId) || !taskIdsBeforeRequest.Contains(t.TaskId))
                    .Select(t => t.TaskId)
                    .Distinct()
                    .ToArray();
            });

            // Reached when tests matched but no task qualified; the counts computed in the first
            // pass are embedded so the caller can see whether fixtures, ignored tests, load errors
            // or missing framework data account for it.
            if (queuedTaskIds.Length == 0)
                throw new UserException("Matched " + matchedTestCount + " test nodes, but no test execution tasks could be queued. Fixture aggregates: " + fixtureCount + ", ignored tests: " + ignoredCount + ", tests in projects with load errors: " + projectLoadErrorCount + ", tests missing a discovered test framework: " + missingFrameworkCount + ". This can indicate incomplete or stale test discovery data; inspect GetEngineStatusSummary and GetBuildErrors, then reload the session if discovery is complete but the framework metadata is missing.");

            return queuedTaskIds;
        }

        /// <summary>
        /// A selector with no filters publishes ChurnModeActivatedEvent with an empty array, which
        /// the tool description presents as churning the whole solution. A filtered selector
        /// publishes the matched test names, or fails when nothing matches.
        /// </summary>
        [McpTool("Churn mode repeatedly runs eligible tests to surface intermittent failures. Tests stop being churned after they fail. Activates churn mode for loaded tests matching the supplied selector; if no selector properties are supplied, all eligible tests in the entire solution are churned.")]
        public void ActivateChurnMode(
            [McpToolParameter("Filters used to select loaded tests to churn. Supply no selector properties to churn all eligible tests in the entire solution.")]
            McpTestSelector testsToChurn)
        {
            if (testsToChurn == null)
                testsToChurn = new McpTestSelector();

            var errorMessage = (string)null;

            McpCoreThread.Execute(() =>
            {
                testsToChurn?.ValidateSelection();

                // HasFilters is checked before the store is queried, so an unfiltered request
                // succeeds even when no tests are loaded yet.
                if (!testsToChurn.HasFilters())
                {
                    EventRouter.Publish(new ChurnModeActivatedEvent(Array.Empty<TestName>()));
                    return;
                }

                var testNames = ServiceLocator.Get<IModelDataStore>()
                    .AllTests
                    .Where(testsToChurn.Matches)
                    .Select(t => t.TestName)
                    .ToArray();

                // A filtered selector that matches nothing records an error instead of publishing
                // an empty array, because an empty array would be taken as the whole-solution
                // request.
                if (testNames.Length == 0)
                {
                    errorMessage = "No tests were found matching the specified selector.";
                    return;
                }

                EventRouter.Publish(new ChurnModeActivatedEvent(testNames));
            });

            if (errorMessage != null)
                throw new UserException(errorMessage);
        }

        /// <summary>
        /// Publishes ChurnModeDeactivatedEvent on the core thread and returns without waiting for
        /// queued churn tasks to finish.
        /// </summary>
        [McpTool("Stops churn mode. No new churn test tasks are queued, but tasks already queued are allowed to finish.")]
        public void DeactivateChurnMode()
        {
            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                EventRouter.Publish(new ChurnModeDeactivatedEvent(true));
            });
        }

        /// <summary>
        /// The summary is created on the core thread and assigned to a captured local, which is
        /// read after SwitchToCoreThreadFromNonUIThread returns.
        /// </summary>
        [McpTool("Returns a high-level summary of the current NCrunch engine state, including loaded projects, task counts, test result counts, and connected grid nodes.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("High-level summary of the current NCrunch engine state.")]
        public McpEngineStatusSummary GetEngineStatusSummary()
        {
            McpEngineStatusSummary summary = null;
            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                summary = _engineWatcher.CreateStatusSummary();
            });

            return summary;
        }

        /// <summary>
        /// BeginWaitingForWorkCompleted runs on the core thread and must come before the blocking
        /// wait; a true result means the engine is already idle and no wait happens. Otherwise the
        /// calling thread blocks in WaitForWorkCompleted. A fresh summary is fetched on both
        /// success and timeout, and on timeout its state and task counts go into the error message.
        /// </summary>
        [McpTool("Blocks until the NCrunch engine has completed all queued and processable work, or the timeout elapses. If the engine is already idle, this returns immediately. Throws an error if the timeout expires.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("High-level summary captured after engine work completed.")]
        public McpEngineStatusSummary WaitForEngineWorkCompleted(
            [McpToolParameter("Maximum time to wait in milliseconds.", IsRequired = true, Minimum = 1)]
            int timeoutMilliseconds)
        {
            // The attribute declares Minimum = 1, but the check is repeated here so that zero or
            // negative values fail with a readable message for any caller.
            if (timeoutMilliseconds <= 0)
                throw new UserException("timeoutMilliseconds must be greater than zero");

            var alreadyComplete = false;

            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                alreadyComplete = _engineWatcher.BeginWaitingForWorkCompleted();
            });

            if (!alreadyComplete)
            {
                if (!_engineWatcher.WaitForWorkCompleted(timeoutMilliseconds))
                {
                    var lastSummary = GetEngineStatusSummary();
                    throw new UserException(
                        "Timed out while waiting for NCrunch engine work to complete. " +
                        "Last state: " + lastSummary.CurrentState +
                        ", tasks in progress: " + lastSummary.TasksInProgressCount +
                        ", unprocessed tasks: " + lastSummary.UnprocessedTaskCount);
                }
            }

            return GetEngineStatusSummary();
        }

        /// <summary>
        /// Reads settings directly on the calling thread rather than on the core thread. A mode is
        /// flagged as current only when CurrentMode is non-null and its Id equals the mode's Id, so
        /// a null CurrentMode flags none.
        /// </summary>
        [McpTool("Returns all configured NCrunch engine modes, including the settings each mode overrides.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Configured NCrunch engine modes.")]
        public McpEngineMode[] GetEngineModes()
        {
            var settings = ServiceLocator.Get<IClientSettingsBlock>();
            var currentMode = settings.CurrentMode;

            return settings.EngineModes
                .Select(m => new McpEngineMode(m, currentMode != null && m.Id.Equals(currentMode.Id)))
                .ToArray();
        }

        /// <summary>
        /// Matches the supplied text against Id.ToString() with ordinal string equality, so the ID
        /// must be given in exactly that format. The switch is requested by event, and the calling
        /// thread waits up to 30 seconds for its completion callback. CurrentMode is then checked
        /// again, so a switch that reported completion but left another mode active still fails.
        /// </summary>
        [McpTool("Switches NCrunch to the engine mode with the supplied engine mode ID.")]
        [return: McpToolResult("The engine mode that was selected.")]
        public McpEngineMode SetEngineMode(
            [McpToolParameter("Engine mode ID returned by GetEngineModes.", IsRequired = true)]
            string engineModeId)
        {
            if (engineModeId.IsEmptyOrNull())
                throw new UserException("You must specify an engineModeId");

            var settings = ServiceLocator.Get<IClientSettingsBlock>();
            var mode = settings.EngineModes.FirstOrDefault(m => m.Id.ToString() == engineModeId);

            if (mode == null)
                throw new UserException("No engine mode exists with ID '" + engineModeId + "'");

            using (var completionSignal = new ManualResetEvent(false))
            {
                // The callback passed with the event is the only thing that sets completionSignal;
                // the WaitOne below depends on it running.
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(mode.Id, false, () => completionSignal.Set()));

                if (!completionSignal.WaitOne(TimeSpan.FromSeconds(30)))
                    throw new UserException("Timed out while waiting for NCrunch to switch engine modes");
            }

            // Read after the signal rather than trusted from the event, so the returned mode is
            // the one settings report as active.
            var selectedMode = settings.CurrentMode;

            if (selectedMode == null || !selectedMode.Id.Equals(mode.Id))
                throw new UserException("NCrunch did not switch to engine mode '" + engineModeId + "'");

            return new McpEngineMode(selectedMode, true);
        }

        /// <summary>
        /// A null selector becomes an empty one, so every loaded test is returned; each match is
        /// converted to McpTest while still on the core thread.
        /// </summary>
        [McpTool("Returns details for currently loaded/discovered tests matching the supplied selector. During session startup this may return no matches until NCrunch finishes enough project loading, build, and analysis work to discover the target tests.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Loaded tests matching the supplied selector.")]
        public McpTest[] GetTestDetails(
            [McpToolParameter("Filters used to select currently loaded/discovered tests. If no selector properties are supplied, all currently loaded tests are returned.")]
            McpTestSelector testSelector)
        {
            if (testSelector == null)
                testSelector = new McpTestSelector();

            var tests = new List<McpTest>();

            McpCoreThread.Execute(() =>
            {
                testSelector?.ValidateSelection();

                var modelTests = ServiceLocator.Get<IModelDataStore>().AllTests;

                foreach (var modelTest in modelTests)
                {
                    if (testSelector.Matches(modelTest))
                        tests.Add(new McpTest(modelTest));
                }
            });

            return tests.ToArray();
        }

        /// <summary>
        /// Delegates to setTestPinStatus with true, which also rejects a selector that matches no
        /// tests.
        /// </summary>
        [McpTool("Pins all loaded tests matching the supplied selector and returns their updated details.")]
        [return: McpToolResult("Pinned tests with updated state.")]
        public McpTest[] PinTests(
            [McpToolParameter("Filters used to select tests to pin.")]
            McpTestSelector testsToPin)
        {
            return setTestPinStatus(testsToPin, true);
        }

        /// <summary>
        /// Delegates to setTestPinStatus with false, which shares the no-match error and the
        /// update-then-report order with pinning.
        /// </summary>
        [McpTool("Unpins all loaded tests matching the supplied selector and returns their updated details.")]
        [return: McpToolResult("Unpinned tests with updated state.")]
        public McpTest[] UnpinTests(
            [McpToolParameter("Filters used to select tests to unpin.")]
            McpTestSelector testsToUnpin)
        {
            return setTestPinStatus(testsToUnpin, false);
        }

        /// <summary>
        /// Validates the paging range before touching the model: charEnd 0 means read to the end,
        /// and any positive charEnd must be greater than charStart. On the core thread the test is
        /// found by exact UniqueId, must have run, and its full trace text is sliced, with charEnd
        /// clamped to the text length.
        /// </summary>
        [McpTool("Returns trace output text for a specified test. Used to read test exception details and debug output. To investigate the values, branches or calls behind a failure, select the test with SetTestSelection and open a relevant source line with SelectRDIFrame; this requires an existing Runtime Data Inspection (RDI) recording.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Requested trace text, or an empty string when the executed test has no output.")]
        public string GetTestTraceOutput(
            [McpToolParameter("Required NCrunch unique ID for the target test. This can be obtained from GetTestDetails.")]
            string testUniqueId,
            [McpToolParameter("First character index of the data to return. Used to page the output.", Minimum = 0)]
            int charStart,
            [McpToolParameter("Exclusive end character index of the data to return. Set to 0 to read to the end. Values past the trace length are clamped to the end.", Minimum = 0)]
            int charEnd)
        {
            if (testUniqueId.IsEmptyOrNull())
                throw new UserException("You must specify a testUniqueId");

            if (charStart < 0)
                throw new UserException("charStart must not be negative");

            if (charEnd < 0)
                throw new UserException("charEnd must not be negative");

            // Rejects an empty or inverted range such as charStart 10 with charEnd 10, while
            // charEnd 0 remains the to-the-end marker.
            if (charEnd > 0 && charEnd <= charStart)
                throw new UserException("charEnd must be greater than charStart");

            string traceOutput = null;

            McpCoreThread.Execute(() =>
            {
                var modelTest = ServiceLocator.Get<IModelDataStore>()
                    .AllTests
                    .FirstOrDefault(t => t.TestName.UniqueId == testUniqueId);

                if (modelTest == null)
                    throw new UserException("No test found with testUniqueId '" + testUniqueId + "'");

                if (!modelTest.HasRun)
                    throw new UserException("Test does not have an execution result.  Please run it first.");

                var executionOutputText = modelTest.ExecutionOutput.TraceOutput.GetText();

                // An empty trace read from the start returns an empty string; an empty trace with
                // charStart above 0 falls through to the length check below and fails.
                if (executionOutputText.Length == 0 && charStart == 0)
                {
                    traceOutput = string.Empty;
                    return;
                }

                // charStart equal to the length is rejected too; for a 50-character trace the last
                // valid charStart is 49.
                if (charStart >= executionOutputText.Length)
                    throw new UserException("charStart exceeds the length of the test trace output text");

                // For a 50-character trace, charStart 10 with charEnd 0 or 200 gives an end of 50
                // and returns 40 characters, while charEnd 30 returns 20 characters.
                var actualCharEnd = charEnd == 0
                    ? executionOutputText.Length
                    : Math.Min(charEnd, executionOutputText.Length);

                traceOutput = executionOutputText.Substring(charStart, actualCharEnd - charStart);
            });

            return traceOutput;
        }

        /// <summary>
        /// Shared by PinTests and UnpinTests. Matching, pinning and conversion all happen inside
        /// one core-thread call, and McpTest objects are built after ModelTestPinner has run, so
        /// the returned details show the new pin state. No match records an error that is thrown
        /// after the call instead of pinning nothing.
        /// </summary>
        private static McpTest[] setTestPinStatus(McpTestSelector testSelector, bool pinStatus)
        {
            if (testSelector == null)
                testSelector = new McpTestSelector();

            var errorMessage = (string)null;
            var updatedTests = new List<McpTest>();

            McpCoreThread.Execute(() =>
            {
                testSelector?.ValidateSelection();

                var matchedTests = ServiceLocator.Get<IModelDataStore>()
                    .AllTests
                    .Where(testSelector.Matches)
                    .ToList();

                if (matchedTests.Count == 0)
                {
                    errorMessage = "No tests were found matching the specified selector.";
                    return;
                }

                var pinningManager = new ModelTestPinner();

                if (pinStatus)
                    pinningManager.PinTests(matchedTests);
                else
                    pinningManager.UnpinTests(matchedTests);

                updatedTests.AddRange(matchedTests.Select(t => new McpTest(t)));
            });

            if (errorMessage != null)
                throw new UserException(errorMessage);

            return updatedTests.ToArray();
        }

        /// <summary>
        /// A null selector becomes an empty McpTaskSelector, which returns all current tasks. Each
        /// matching task is converted to McpTask on the core thread while the queue is being read.
        /// </summary>
        [McpTool("Returns details for processing tasks matching the supplied selector.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Processing tasks matching the supplied selector.")]
        public McpTask[] GetTaskDetails(
            [McpToolParameter("Filters used to select processing tasks. If no selector properties are supplied, all current tasks are returned.")]
            McpTaskSelector taskSelector)
        {
            if (taskSelector == null)
                taskSelector = new McpTaskSelector();

            var tasks = new List<McpTask>();

            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                foreach (var task in ServiceLocator.Get<IProcessingQueue>().Tasks)
                {
                    if (taskSelector.Matches(task))
                        tasks.Add(new McpTask(task));
                }
            });

            return tasks.ToArray();
        }

        /// <summary>
        /// Only LocalTestExecutionTask instances that are currently being processed and match the
        /// selector are chosen; queued, finished, build and analysis tasks are skipped. One
        /// KillTaskRequestedEvent is published per ID, and the returned IDs are those requested,
        /// not confirmed as stopped.
        /// </summary>
        [McpTool("Terminates currently executing test tasks matching the supplied selector by submitting the same task-kill events used by the NCrunch UI. Queued or completed tasks and build or analysis tasks are not affected.")]
        [return: McpToolResult("IDs of test execution tasks that were requested to terminate.")]
        public Guid[] TerminateTasks(
            [McpToolParameter("Filters used to select currently executing test tasks to terminate. If no selector properties are supplied, all currently executing test tasks are terminated.")]
            McpTaskSelector tasksToTerminate)
        {
            if (tasksToTerminate == null)
                tasksToTerminate = new McpTaskSelector();

            var terminatedTaskIds = new List<Guid>();

            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                // The ID list is filled completely before any event is published, so the returned
                // array matches the set of events sent.
                terminatedTaskIds.AddRange(ServiceLocator.Get<IProcessingQueue>()
                    .Tasks
                    .Where(t => t is LocalTestExecutionTask && t.IsBeingProcessed && tasksToTerminate.Matches(t))
                    .Select(t => t.TaskId));

                foreach (var taskId in terminatedTaskIds)
                {
                    EventRouter.Publish(new KillTaskRequestedEvent(taskId));
                }
            });

            return terminatedTaskIds.ToArray();
        }

        /// <summary>
        /// An optional project name must exactly match some component's DteName or the call fails.
        /// For each remaining component, reportable load errors with a non-empty message are added,
        /// then build errors and any analysis failure, but only when McpBuildMessageFilter accepts
        /// that component. Every message is tagged with the project file path.
        /// </summary>
        [McpTool("Returns project-load, build and analysis errors for projects in the solution. Project-load failures are included even before a build starts; build and analysis errors related to unbuilt/dirty projects are excluded.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Project-load, build and analysis errors")]
        public McpBuildMessage[] GetBuildErrors(
            [McpToolParameter("Filters errors by exact project name if provided, otherwise all errors are returned")]
            string projectName = null)
        {
            var messages = new List<McpBuildMessage>();

            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                var components = ServiceLocator.Get<IModelDataStore>().GetAllComponents();

                if (!projectName.IsEmptyOrNull())
                {
                    // The existence check runs before the loop so that a mistyped name fails
                    // instead of quietly returning an empty array.
                    if (!components.Any(c => c.DteName == projectName))
                        throw new UserException("The project with name '" + projectName + "' was not found");
                }

                foreach (var component in components)
                {
                    if (!projectName.IsEmptyOrNull() && component.DteName != projectName)
                        continue;

                    if (McpBuildMessageFilter.ProjectContainsReportableProjectLoadError(component))
                    {
                        messages.AddRange(component.SnapshotComponent.LoadErrors
                            .Where(e => !string.IsNullOrEmpty(e.ErrorMessage))
                            .Select(e => createProjectLoadErrorMessage(e.ErrorMessage, component.SnapshotComponent.OriginalProjFilePathOnClient.AbsolutePath)));
                    }

                    if (McpBuildMessageFilter.ProjectContainsUsefulBuildMessages(component))
                    {
                        messages.AddRange(
                            component.SnapshotComponent.PrimaryBuildOutput.BuildErrors.Select(
                                e => new McpBuildMessage(e) { ProjectFilePath = component.SnapshotComponent.OriginalProjFilePathOnClient.AbsolutePath }));

                        // An analysis failure is reported only alongside useful build messages and
                        // only when analysis output exists with a non-null FailureMessage; it is
                        // added as a separate message with an explanatory note.
                        if (component.SnapshotComponent.PrimaryAnalysisOutput != null && component.SnapshotComponent.PrimaryAnalysisOutput.FailureMessage != null)
                        {
                            messages.Add(new McpBuildMessage
                            {
                                MessageText = component.SnapshotComponent.PrimaryAnalysisOutput.FailureMessage,
                                ProjectFilePath = component.SnapshotComponent.OriginalProjFilePathOnClient.AbsolutePath,
                                Note = "This is an analysis failure that occurred while NCrunch was attempting to discover tests in this project"
                            });
                        }
                    }
                }
            });

            return messages.ToArray();
        }

        /// <summary>
        /// Wraps one load-error string as a build message whose note states that it came from
        /// project loading rather than from a build.
        /// </summary>
        private static McpBuildMessage createProjectLoadErrorMessage(string errorMessage, string projectFilePath)
        {
            return new McpBuildMessage
            {
                MessageText = errorMessage,
                ProjectFilePath = projectFilePath,
                Note = "This error occurred while NCrunch was loading the project, before a build could be started"
            };
        }

        /// <summary>
        /// Uses the same project-name check and the same ProjectContainsUsefulBuildMessages gate as
        /// GetBuildErrors, but reports only BuildWarnings and has no load-error or analysis step.
        /// </summary>
        [McpTool("Returns build warnings for projects in the solution. Warnings related to unbuilt/dirty projects are excluded.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Build warnings")]
        public McpBuildMessage[] GetBuildWarnings(
            [McpToolParameter("Filters warnings by exact project name if provided, otherwise all warnings are returned")]
            string projectName = null)
        {
            var messages = new List<McpBuildMessage>();

            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                var components = ServiceLocator.Get<IModelDataStore>().GetAllComponents();

                if (!projectName.IsEmptyOrNull())
                {
                    if (!components.Any(c => c.DteName == projectName))
                        throw new UserException("The project with name '" + projectName + "' was not found");
                }

                foreach (var component in components)
                {
                    if (!projectName.IsEmptyOrNull() && component.DteName != projectName)
                        continue;

                    if (McpBuildMessageFilter.ProjectContainsUsefulBuildMessages(component))
                    {
                        messages.AddRange(
                            component.SnapshotComponent.PrimaryBuildOutput.BuildWarnings.Select(
                                e => new McpBuildMessage(e)));
                    }
                }
            });

            return messages.ToArray();
        }

        /// <summary>
        /// Walks every component that has a snapshot, every code member with a file path, and every
        /// line that has coverage points, and builds one row per line with contributing tests. Rows
        /// are ordered by maximum time, then total time descending, then file path and line number
        /// ascending, and paged afterwards. For example, startIndex 200 with maxCount 0 returns
        /// rows 200 to 299, and TotalCount is always the full row count.
        /// </summary>
        [McpTool("Returns a page of source lines with test execution performance data covered by tests matching the supplied selector, ordered by maximum execution time descending.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Paged line performance entries for the supplied selector.")]
        public McpLinePerformancePage GetLinePerformance(
            [McpToolParameter("Filters used to select tests contributing line performance data. Pass an empty selector to include all loaded tests.")]
            McpTestSelector testFilter,
            [McpToolParameter("Zero-based index of the first line performance entry to return.")]
            int startIndex,
            [McpToolParameter("Maximum number of line performance entries to return. Specify 0 to use the default page size of 100.")]
            int maxCount)
        {
            if (startIndex < 0)
                throw new UserException("startIndex must not be negative");

            if (maxCount < 0)
                throw new UserException("maxCount must not be negative");

            if (maxCount == 0)
                maxCount = 100;

            var linePerformanceRows = new List<McpLinePerformanceLine>();

            McpCoreThread.Execute(() =>
            {
                testFilter?.ValidateSelection();

                var modelStore = ServiceLocator.Get<IModelDataStore>();
                // A null selector leaves filterTargets null, meaning no filtering; a supplied
                // selector is resolved once into a set of test names that createLinePerformanceRow
                // checks with Contains.
                var filterTargets = testFilter == null
                    ? null
                    : modelStore.AllTests.Where(testFilter.Matches).Select(t => t.TestName).ToHashSet();

                foreach (var modelComponent in modelStore.GetAllComponents())
                {
                    if (modelComponent.SnapshotComponent == null)
                        continue;

                    foreach (var codeMember in modelComponent.CodeMembers.Where(c => c.FilePath != null))
                    {
                        var documentSource = new DirectDocumentSource(codeMember, modelStore.CoverageDatabase);
                        // Source text is split independently of the document source;
                        // createLinePerformanceRow uses an empty LineText when
                        // documentSource.LineCount runs past the split lines.
                        var sourceLines = codeMember.Content.SplitByLineEndings();

                        for (var lineIndex = 0; lineIndex < documentSource.LineCount; lineIndex++)
                        {
                            var linePoints = documentSource.GetLineCoveragePoints(lineIndex);

                            // Lines with no coverage point data produce no row at all.
                            if (linePoints == null)
                                continue;

                            var linePerformanceRow = createLinePerformanceRow(modelComponent, codeMember, sourceLines, lineIndex, linePoints, filterTargets);

                            // A null row means no test passed the filters for that line, so lines
                            // whose only coverage comes from filtered-out, removed or unexecuted
                            // tests are left out.
                            if (linePerformanceRow != null)
                                linePerformanceRows.Add(linePerformanceRow);
                        }
                    }
                }
            });

            var orderedRows = linePerformanceRows
                .OrderByDescending(l => l.MaxExecutionTimeMilliseconds)
                .ThenByDescending(l => l.TotalExecutionTimeMilliseconds)
                .ThenBy(l => l.FilePath)
                .ThenBy(l => l.LineNumber)
                .ToList();

            return new McpLinePerformancePage
            {
                StartIndex = startIndex,
                MaxCount = maxCount,
                TotalCount = orderedRows.Count,
                Lines = orderedRows.Skip(startIndex).Take(maxCount).ToArray()
            };
        }

        /// <summary>
        /// Resolves the file to code members, turns the one-based line number into an index, and
        /// gathers tests from both line coverage points and entry points. The gathering happens
        /// twice, once unfiltered and once with the selector, so UnfilteredTestCount shows how many
        /// tests the filter removed. Tests are ordered by project name then display name before
        /// paging.
        /// </summary>
        [McpTool("Returns a page of tests with coverage on a specific source line. Use optional test selector fields to filter the result set. Use GetFileDetails first to identify which lines can have coverage data.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Paged tests covering the requested source line.")]
        public McpTestsCoveringLinePage GetTestsCoveringLine(
            [McpToolParameter("Absolute path of source file on disk that is part of a project in the loaded solution. Specify this or relativeFilePath, not both; omit when using relativeFilePath.")]
            string absoluteFilePath = null,
            [McpToolParameter("Project name and project-relative source file path. Specify this or absoluteFilePath, not both; omit when using absoluteFilePath.")]
            McpRelativeFilePath relativeFilePath = null,
            [McpToolParameter("One-based source line number to inspect for covering tests.")]
            int lineNumber = 0,
            [McpToolParameter("Optionally filters the tests returned for the requested source line. Omit or pass an empty selector to include all loaded tests covering the line.")]
            McpTestSelector testFilter = null,
            [McpToolParameter("Zero-based index of the first covering test to return. Omit to start at zero.")]
            int startIndex = 0,
            [McpToolParameter("Maximum number of covering tests to return. Specify 0 or omit to use the default page size of 100.")]
            int maxCount = 0)
        {
            // Validates paging and turns maxCount 0 into 100 before any model work begins.
            normalisePaging(ref startIndex, ref maxCount);

            var orderedTests = new List<McpTest>();
            var coveragePointCount = 0;
            var unfilteredTestCount = 0;

            McpCoreThread.Execute(() =>
            {
                testFilter?.ValidateSelection();

                var documentSource = DocumentSourceHelper.GetDocumentSource(getCodeMembersForFilePath(ServiceLocator.Get<IModelDataStore>(), absoluteFilePath, relativeFilePath));
                var lineIndex = getLineIndex(lineNumber, documentSource.LineCount);
                // Both point sets are turned into arrays because each is iterated twice, once for
                // the unfiltered count and once for the filtered result; a null result stays null
                // and counts as zero points.
                var linePoints = documentSource.GetLineCoveragePoints(lineIndex)?.ToArray();
                var entryPoints = documentSource.GetEntryCoveragePoints(lineIndex)?.ToArray();
                coveragePointCount = (linePoints?.Length ?? 0) + (entryPoints?.Length ?? 0);

                // Keyed by TestName so that a test reached through several points, or through both
                // a line point and an entry point, counts once.
                var unfilteredTestsByName = new Dictionary<TestName, ModelTest>();
                addCoveringTests(unfilteredTestsByName, linePoints, null);
                addEnteringTests(unfilteredTestsByName, entryPoints, null);
                unfilteredTestCount = unfilteredTestsByName.Count;

                var testsByName = new Dictionary<TestName, ModelTest>();
                addCoveringTests(testsByName, linePoints, testFilter);
                addEnteringTests(testsByName, entryPoints, testFilter);

                orderedTests.AddRange(testsByName.Values
                    .OrderBy(t => t.ModelComponent.DteName)
                    .ThenBy(t => t.LongDisplayName)
                    .Select(t => new McpTest(t)));
            });

            return new McpTestsCoveringLinePage
            {
                StartIndex = startIndex,
                MaxCount = maxCount,
                TotalCount = orderedTests.Count,
                CoveragePointCount = coveragePointCount,
                UnfilteredTestCount = unfilteredTestCount,
                Tests = orderedTests.Skip(startIndex).Take(maxCount).ToArray()
            };
        }

        /// <summary>
        /// For each exception coverage point on the line, takes the point's test if it can be
        /// returned and has execution output, then keeps each parsed exception whose stack entries
        /// include that point's stack entry. Duplicates are removed by a key, and results are
        /// ordered by project, test name and first matching frame index before paging.
        /// </summary>
        [McpTool("Returns a page of full exception stack traces for test exceptions covering a specific source line. Use optional test selector fields to filter the result set.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Paged full exception stack traces covering the requested source line.")]
        public McpExceptionsCoveringLinePage GetExceptionsCoveringLine(
            [McpToolParameter("Absolute path of source file on disk that is part of a project in the loaded solution. Specify this or relativeFilePath, not both; omit when using relativeFilePath.")]
            string absoluteFilePath = null,
            [McpToolParameter("Project name and project-relative source file path. Specify this or absoluteFilePath, not both; omit when using absoluteFilePath.")]
            McpRelativeFilePath relativeFilePath = null,
            [McpToolParameter("One-based source line number to inspect for covering exceptions.")]
            int lineNumber = 0,
            [McpToolParameter("Optionally filters the tests whose exceptions are returned for the requested source line. Omit or pass an empty selector to include all loaded tests with exceptions covering the line.")]
            McpTestSelector testFilter = null,
            [McpToolParameter("Zero-based index of the first exception stack trace to return. Omit to start at zero.")]
            int startIndex = 0,
            [McpToolParameter("Maximum number of exception stack traces to return. Specify 0 or omit to use the default page size of 100.")]
            int maxCount = 0)
        {
            normalisePaging(ref startIndex, ref maxCount);

            var coveringExceptions = new List<McpExceptionCoveringLine>();

            McpCoreThread.Execute(() =>
            {
                testFilter?.ValidateSelection();

                var documentSource = DocumentSourceHelper.GetDocumentSource(getCodeMembersForFilePath(ServiceLocator.Get<IModelDataStore>(), absoluteFilePath, relativeFilePath));
                var lineIndex = getLineIndex(lineNumber, documentSource.LineCount);
                var addedKeys = new HashSet<string>(StringComparer.Ordinal);

                foreach (var exceptionPoint in getExceptionCoveragePoints(documentSource, lineIndex))
                {
                    var modelTest = exceptionPoint.Test;

                    if (!testCanBeReturned(modelTest, testFilter))
                        continue;

                    // Tests without execution output have no parsed exceptions to return.
                    if (modelTest.ExecutionOutput == null)
                        continue;

                    foreach (var parsedException in modelTest.ExecutionOutput.Exceptions)
                    {
                        // An exception is kept only when one of its stack entries equals the entry
                        // stored on the coverage point, which ties the exception to the requested
                        // line.
                        if (!parsedException.StackEntries.Any(e => e.Equals(exceptionPoint.StackEntry)))
                            continue;

                        // The key combines the test's UniqueId, the raw exception text and the
                        // frame count; when two exception points on the same line lead to the same
                        // exception of the same test, the key repeats and only the first entry is
                        // kept.
                        var exceptionKey = modelTest.TestName.UniqueId + "|" + parsedException.UnparsedExceptionString + "|" + parsedException.StackEntries.Length;

                        if (!addedKeys.Add(exceptionKey))
                            continue;

                        coveringExceptions.Add(createExceptionCoveringLine(modelTest, parsedException, documentSource.FilePath, lineNumber));
                    }
                }
            });

            // Exceptions with no matching frame sort last within their test because their key
            // becomes int.MaxValue; for example, first matching indexes 2, none and 0 sort as 0,
            // 2, none.
            var orderedExceptions = coveringExceptions
                .OrderBy(e => e.Test.ProjectName)
                .ThenBy(e => e.Test.FullName)
                .ThenBy(e => e.MatchingFrameIndexes.Length == 0 ? int.MaxValue : e.MatchingFrameIndexes[0])
                .ToList();

            return new McpExceptionsCoveringLinePage
            {
                StartIndex = startIndex,
                MaxCount = maxCount,
                TotalCount = orderedExceptions.Count,
                Exceptions = orderedExceptions.Skip(startIndex).Take(maxCount).ToArray()
            };
        }

        /// <summary>
        /// Builds a full metrics tree of solution, component rows and their child rows, prunes it
        /// when a code filter is set, calculates metrics with the optional test filter, and
        /// flattens it depth-first into solution, project and file nodes. Directory rows are walked
        /// but never emitted. A filter that matches nothing yields an empty page with TotalCount 0.
        /// </summary>
        [McpTool("Returns a depth-first page of aggregated code coverage metrics for the solution, projects, and files matching the supplied filters.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Paged metrics tree nodes for the supplied selectors.")]
        public McpMetricsTreePage GetMetricsTree(
            [McpToolParameter("Filters used to select tests contributing coverage metrics. Pass null or an empty selector to include all loaded tests.")]
            McpTestSelector testFilter,
            [McpToolParameter("Filters used to select the project, directories, or source files whose metrics are returned. Multiple paths are combined with OR. Directory filters return matching files without adding directory nodes. Pass null or an empty filter to include the whole solution.")]
            McpMetricsTreeFilter codeFilter,
            [McpToolParameter("Zero-based index of the first metrics tree node to return in depth-first order.")]
            int startIndex,
            [McpToolParameter("Maximum number of metrics tree nodes to return. Specify 0 to use the default page size of 100.")]
            int maxCount)
        {
            if (startIndex < 0)
                throw new UserException("startIndex must not be negative");

            if (maxCount < 0)
                throw new UserException("maxCount must not be negative");

            if (maxCount == 0)
                maxCount = 100;

            if (codeFilter == null)
                codeFilter = new McpMetricsTreeFilter();

            // Validate runs on the calling thread before any core-thread work, so an invalid
            // filter fails early.
            codeFilter.Validate();

            var metricsTreeNodes = new List<McpMetricsTreeNode>();

            McpCoreThread.Execute(() =>
            {
                testFilter?.ValidateSelection();

                var modelStore = ServiceLocator.Get<IModelDataStore>();
                var filterTargets = testFilter == null
                    ? null
                    : modelStore.AllTests.Where(testFilter.Matches).Select(t => t.TestName).ToHashSet();
                // Components without a snapshot are excluded here, so they never reach the tree or
                // the lookup dictionaries.
                var modelComponents = modelStore.GetAllComponents()
                    .Where(c => c.SnapshotComponent != null)
                    .ToArray();
                // Keyed by the snapshot UniqueName string, which is the value the pruning and node
                // builders look up by row.Id; ToDictionary throws if two components share that
                // string, so the names are relied on to be distinct.
                var componentsByMetricsTreeId = modelComponents
                    .ToDictionary(c => c.SnapshotComponent.UniqueName.ToString());
                // Grouped by Id string with the first member kept, so several members sharing an
                // Id leave one entry instead of making ToDictionary throw.
                var codeMembersByMetricsTreeId = modelComponents
                    .SelectMany(c => c.CodeMembers)
                    .Where(c => c.FilePath != null)
                    .GroupBy(c => c.Id.ToString())
                    .ToDictionary(g => g.Key, g => g.First());
                var solutionRow = new MetricsSolutionRow("#SOLUTION#");

                foreach (var component in modelComponents)
                {
                    var componentRow = new MetricsComponentRow(component);
                    solutionRow.AddChild(componentRow);
                    // Each component row is attached to the solution row before its child rows are
                    // created.
                    componentRow.CreateChildRowsForComponent();
                }

                // Pruning removes non-matching rows in place; when it reports no matching row the
                // lambda returns with metricsTreeNodes still empty, and no metrics are calculated.
                if (codeFilter.HasFilter && !pruneMetricsTreeRows(solutionRow.ChildRows, codeFilter, componentsByMetricsTreeId, codeMembersByMetricsTreeId))
                    return;

                // Metrics are calculated only after pruning, on the tree that will be emitted,
                // with filterTargets limiting the contributing tests when a selector was given.
                solutionRow.TryCalculateMetrics(null, filterTargets, modelStore.CoverageDatabase);

                addMetricsTreeNodes(metricsTreeNodes, solutionRow, componentsByMetricsTreeId, codeMembersByMetricsTreeId);
            });

            return new McpMetricsTreePage
            {
                StartIndex = startIndex,
                MaxCount = maxCount,
                TotalCount = metricsTreeNodes.Count,
                Nodes = metricsTreeNodes.Skip(startIndex).Take(maxCount).ToArray()
            };
        }

        /// <summary>
        /// Requires exactly one path form, with an empty absolute path and a relative path whose
        /// two parts are both empty each treated as absent. Code members are resolved inside the
        /// core-thread call, a marker factory honouring the test filter is built, and one
        /// McpFileLine is produced per requested line. TotalLineCount always gives the full split
        /// line count, so callers can keep paging.
        /// </summary>
        [McpTool("Returns source code, file content and line-by-line coverage and performance data for one specific file in the solution. Specify exactly one file path selector and omit unused optional arguments.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Source file lines with coverage and performance data")]
        public McpFileDetails GetFileDetails(
            [McpToolParameter("Absolute path of a source file in the loaded solution. Specify this or relativeFilePath, not both; omit when using relativeFilePath.")]
            string absoluteFilePath = null,
            [McpToolParameter("Project name and project-relative source file path. Specify this or absoluteFilePath, not both; omit when using absoluteFilePath.")]
            McpRelativeFilePath relativeFilePath = null,
            [McpToolParameter("One-based first line to return. Omit to start at line 1.")]
            int startLineNumber = 1,
            [McpToolParameter("Exclusive one-based end line for paging. Specify 0 or omit to return up to 100 lines from startLineNumber; use totalLineCount in the result to continue paging.")]
            int endLineNumber = 0,
            [McpToolParameter("Optional test selector restricting coverage data to matching tests. Omit to include all loaded tests.")]
            McpTestSelector testFilter = null)
        {
            var lines = new List<McpFileLine>();
            var totalLineCount = 0;

            if (absoluteFilePath.IsEmptyOrNull())
                absoluteFilePath = null;

            if (relativeFilePath != null && relativeFilePath.ProjectName.IsEmptyOrNull() && relativeFilePath.RelativeFilePath.IsEmptyOrNull())
                relativeFilePath = null;

            // The equality is true when both forms are present or both absent, and both cases are
            // rejected.
            if ((absoluteFilePath != null) == (relativeFilePath != null))
                throw new UserException("You must specify either an absoluteFilePath or relativeFilePath, but not both");

            McpCoreThread.Execute(() =>
            {
                testFilter?.ValidateSelection();

                var modelStore = ServiceLocator.Get<IModelDataStore>();
                var filterTargets = testFilter == null
                    ? null
                    : modelStore.AllTests.Where(testFilter.Matches).Select(t => t.TestName).ToHashSet();

                var codeMembers = new List<ModelCodeMember>();

                if (relativeFilePath != null)
                {
                    foreach (var component in ServiceLocator.Get<IModelDataStore>().GetAllComponents())
                    {
                        if (component.DteName != relativeFilePath.ProjectName || component.SnapshotComponent == null)
                            continue;

                        var projectRelativeFilePath = component.SnapshotComponent.ProjFilePath
                            .Directory
                            .GetFile(relativeFilePath.RelativeFilePath, false);

                        // A relative path is used only if the resolved file exists, and members
                        // found by that path are kept only when they belong to the named project,
                        // since the same file can map to members of other projects.
                        if (projectRelativeFilePath.Exists())
                        {
                            codeMembers.AddRange(
                                modelStore.GetCodeMembersByFilePath(projectRelativeFilePath)
                                    .Where(m => m.Component.DteName == relativeFilePath.ProjectName));
                        }
                    }
                }
                else
                    codeMembers.AddRange(modelStore.GetCodeMembersByFilePath(FilePath.FromAbsolutePath(absoluteFilePath)));

                if (codeMembers.Count == 0)
                    throw new UserException("No project files could be found with the specified path");

                var markerFactory = new MarkerFactory(true, filterTargets);
                var documentSource = DocumentSourceHelper.GetDocumentSource(codeMembers);
                // Line text and TotalLineCount come from the first code member's content, while
                // coverage comes from a document source built over all the found members.
                var sourceLines = codeMembers[0].Content.SplitByLineEndings();
                totalLineCount = sourceLines.Length;
                var startIndex = Math.Max(0, startLineNumber - 1);
                var endIndex = endLineNumber <= 0
                    ? Math.Min(startIndex + 100, sourceLines.Length)
                    : Math.Min(endLineNumber - 1, sourceLines.Length);

                for (var lineIndex = startIndex; lineIndex < endIndex; lineIndex++)
                {
                    lines.Add(createFileLine(documentSource, markerFactory, lineIndex, sourceLines[lineIndex]));
                }
            });

            return new McpFileDetails
            {
                TotalLineCount = totalLineCount,
                Lines = lines.ToArray()
            };
        }

        /// <summary>
        /// Checks the path form and line range on the calling thread, and parses an absolute path
        /// there so a malformed path becomes a UserException. On the core thread the file is looked
        /// up as a code member or content member, with errors recorded in errorMessage rather than
        /// thrown. The text is sliced by getFileContentRange afterwards.
        /// </summary>
        [McpTool("Returns the requested block of raw text from one code or content file in the loaded solution as a single string, preserving original line endings. Specify exactly one file path selector and omit unused optional arguments.",
            ReadOnlyHint = true, DestructiveHint = false)]
        [return: McpToolResult("Requested raw file text, including its original line endings")]
        public string GetFileContent(
            [McpToolParameter("Absolute path of a code or content file in the loaded solution. Specify this or relativeFilePath, not both; omit when using relativeFilePath.")]
            string absoluteFilePath = null,
            [McpToolParameter("Project name and project-relative path of a code or content file. Specify this or absoluteFilePath, not both; omit when using absoluteFilePath.")]
            McpRelativeFilePath relativeFilePath = null,
            [McpToolParameter("One-based first line to return. Omit to start at line 1.", Minimum = 1)]
            int startLineNumber = 1,
            [McpToolParameter("Exclusive one-based end line. Specify 0 or omit to return up to 100 lines from startLineNumber.", Minimum = 0)]
            int endLineNumber = 0)
        {
            if (absoluteFilePath.IsEmptyOrNull())
                absoluteFilePath = null;

            if (relativeFilePath != null && relativeFilePath.ProjectName.IsEmptyOrNull() && relativeFilePath.RelativeFilePath.IsEmptyOrNull())
                relativeFilePath = null;

            if ((absoluteFilePath != null) == (relativeFilePath != null))
                throw new UserException("You must specify either an absoluteFilePath or relativeFilePath, but not both");

            if (startLineNumber <= 0)
                throw new UserException("startLineNumber must be greater than zero");

            if (endLineNumber < 0)
                throw new UserException("endLineNumber must not be negative");

            // endLineNumber is exclusive, so it must exceed startLineNumber; 0 is the separate
            // default of 100 lines.
            if (endLineNumber > 0 && endLineNumber <= startLineNumber)
                throw new UserException("endLineNumber must be greater than startLineNumber");

            // Reached only when exactly one of the two relative parts is empty, since both-empty
            // was already turned into null above.
            if (relativeFilePath != null && relativeFilePath.ProjectName.IsEmptyOrNull())
                throw new UserException("relativeFilePath.projectName must be specified");

            if (relativeFilePath != null && relativeFilePath.RelativeFilePath.IsEmptyOrNull())
                throw new UserException("relativeFilePath.relativeFilePath must be specified");

            string content = null;
            var foundMember = false;
            var errorMessage = (string)null;
            FilePath absolutePath = null;

            if (absoluteFilePath != null)
            {
                try
                {
                    absolutePath = FilePath.FromAbsolutePath(absoluteFilePath);
                }
                catch (Exception ex)
                {
                    throw new UserException("absoluteFilePath must be a valid absolute file path: " + ex.Message);
                }
            }

            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
            {
                var modelStore = ServiceLocator.Get<IModelDataStore>();

                if (relativeFilePath != null)
                {
                    var components = modelStore.GetAllComponents()
                        .Where(c => c.DteName == relativeFilePath.ProjectName)
                        .ToArray();

                    if (components.Length == 0)
                    {
                        errorMessage = "The project with name '" + relativeFilePath.ProjectName + "' was not found";
                        return;
                    }

                    // Every component with the requested project name and a snapshot is tried in
                    // turn, and the first one that yields content ends the search; one that cannot
                    // resolve the path or read its content aborts with an error instead of moving
                    // on to the next.
                    foreach (var component in components.Where(c => c.SnapshotComponent != null))
                    {
                        FilePath filePath;

                        try
                        {
                            filePath = component.SnapshotComponent.ProjFilePath
                                .Directory
                                .GetFile(relativeFilePath.RelativeFilePath, false);
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "relativeFilePath.relativeFilePath is invalid: " + ex.Message;
                            return;
                        }

                        try
                        {
                            // Passing the project name restricts matches to members of that
                            // project even when the same file is shared.
                            if (tryGetProjectFileContent(modelStore, filePath, relativeFilePath.ProjectName, out content))
                            {
                                foundMember = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = "The content of project file '" + relativeFilePath.RelativeFilePath + "' could not be read: " + ex.Message;
                            return;
                        }
                    }

                    if (!foundMember)
                    {
                        errorMessage = "No code or content file with path '" + relativeFilePath.RelativeFilePath + "' was found in project '" + relativeFilePath.ProjectName + "'";
                        return;
                    }
                }
                else
                {
                    try
                    {
                        // With an absolute path no project name is passed, so a code or content
                        // member from any project can match.
                        foundMember = tryGetProjectFileContent(modelStore, absolutePath, null, out content);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = "The content of project file '" + absoluteFilePath + "' could not be read: " + ex.Message;
                        return;
                    }

                    if (!foundMember)
                    {
                        errorMessage = "No code or content file with absolute path '" + absoluteFilePath + "' was found in the loaded solution";
                        return;
                    }
                }
            });

            if (errorMessage != null)
                throw new UserException(errorMessage);

            // Covers a member that was found but whose content is still null after loading.
            if (content == null)
                throw new UserException("The content of the specified project file is unavailable");

            return getFileContentRange(content, startLineNumber, endLineNumber);
        }

        private static string getFileContentRange(string content, int startLineNumber, int endLineNumber)
        {
            // Uses a long so that startLineNumber + 100 cannot overflow when startLineNumber is
            // near int.MaxValue; an explicit endLineNumber is used unchanged.
            var exclusiveEndLineNumber = endLineNumber == 0 ? startLineNumber + 100L : endLineNumber;
            var currentLineNumber = 1;
            var startIndex = 0;

            for (var index = 0; index < content.Length; index++)
            {
                var character = content[index];

                if (character != '\r' && character != '\n')
                    continue;

                // Skipping the \n of a \r\n pair keeps that pair from counting as two lines.
                if (character == '\r' && index + 1 < content.Length && content[index + 1] == '\n')
                    index++;

                currentLineNumber++;

                if (currentLineNumber == startLineNumber)
                    startIndex = index + 1;

                if (currentLineNumber == exclusiveEndLineNumber)
                    return content.Substring(startIndex, index + 1 - startIndex);
            }

            // Reached when the end line lies beyond the last break. For empty content
            // currentLineNumber stays 1, so start 1 returns an empty string while start 2 fails
            // and reports 0 lines.
            if (startLineNumber > currentLineNumber)
                throw new UserException("startLineNumber exceeds the number of lines in the file (" + (content.Length == 0 ? 0 : currentLineNumber) + ")");

            // Returns from the start line to the end of the content, including the final line when
            // it has no trailing break.
            return content.Substring(startIndex);
        }

        /// <summary>
        /// Code members are tried before content members, and a null projectName accepts a member
        /// from any project. Each kind loads its content before reading it, and the result is true
        /// only when a member was found, even if its content then turns out to be null.
        /// </summary>
        private static bool tryGetProjectFileContent(IModelDataStore modelDataStore, FilePath filePath, string projectName, out string content)
        {
            var codeMember = modelDataStore.GetCodeMembersByFilePath(filePath)
                .FirstOrDefault(m => projectName == null || m.Component.DteName == projectName);

            if (codeMember != null)
            {
                ((SnapshotComponentMember) codeMember.CodeMember)?.EnsureContentIsLoaded();
                content = codeMember.Content;
                return true;
            }

            var contentMember = modelDataStore.GetContentMembersByFilePath(filePath)
                .FirstOrDefault(m => projectName == null || m.Component.DteName == projectName);

            if (contentMember != null)
            {
                contentMember.ContentMember.EnsureContentIsLoaded();
                content = contentMember.ContentMember.Content;
                return true;
            }

            content = null;
            return false;
        }

        /// <summary>
        /// Lines past the document source's LineCount, or lines for which the marker factory
        /// returns no marker, are reported as non-code with only their text. Otherwise timing
        /// figures come from the marker fields, and CoveringTestCount adds the marker's test count
        /// to its entering tests.
        /// </summary>
        private static McpFileLine createFileLine(ICoverageDocumentSource documentSource, MarkerFactory markerFactory, int lineIndex, string lineText)
        {
            if (lineIndex >= documentSource.LineCount)
                return new McpFileLine { LineNumber = lineIndex + 1, IsCode = false, LineText = lineText };

            var scopeOnLine = documentSource.GetFirstScopeStartingOnLine(lineIndex);
            var endOnLine = documentSource.GetFirstScopeEndingOnLine(lineIndex);

            var marker = markerFactory.CreateMarker(
                documentSource.GetLineCoveragePoints(lineIndex),
                documentSource.GetEntryCoveragePoints(lineIndex),
                documentSource.GetExceptionCoveragePoints(lineIndex),
                scopeOnLine,
                endOnLine,
                lineIndex);

            if (marker == null)
                return new McpFileLine { LineNumber = lineIndex + 1, IsCode = false, LineText = lineText };

            return new McpFileLine
            {
                LineNumber = lineIndex + 1,
                AverageExecutionTimeMilliseconds = marker.Fields.AverageExecutionTimeInMilliseconds,
                MaxExecutionTimeMilliseconds = marker.Fields.MaxExecutionTimeInMilliseconds,
                TotalExecutionTimeMilliseconds = marker.Fields.TotalExecutionTimeInMilliseconds,
                ExceptionCount = marker.CoveringExceptions.Length,
                CoveringTestCount = marker.TestCount + marker.EnteringTests.Length,
                IsCode = true,
                LineText = lineText
            };
        }

        /// <summary>
        /// Shared paging check for the coverage-line tools; the ref parameters let maxCount 0
        /// become the default of 100 in the caller's variable.
        /// </summary>
        private static void normalisePaging(ref int startIndex, ref int maxCount)
        {
            if (startIndex < 0)
                throw new UserException("startIndex must not be negative");

            if (maxCount < 0)
                throw new UserException("maxCount must not be negative");

            if (maxCount == 0)
                maxCount = 100;
        }

        private static int getLineIndex(int lineNumber, int lineCount)
        {
            if (lineNumber <= 0)
                throw new UserException("lineNumber must be greater than zero");

            if (lineNumber > lineCount)
                throw new UserException("lineNumber exceeds the number of lines in the source file");

            return lineNumber - 1;
        }

        /// <summary>
        /// Normalises and checks the two path forms in the same way as GetFileDetails, then
        /// collects code members either from an existing project-relative file in the named
        /// projects or from the absolute path. The absolute path is not checked for existence. An
        /// empty result is an error, so callers always get at least one member.
        /// </summary>
        private static List<ModelCodeMember> getCodeMembersForFilePath(IModelDataStore modelDataStore, string absoluteFilePath, McpRelativeFilePath relativeFilePath)
        {
            if (absoluteFilePath.IsEmptyOrNull())
                absoluteFilePath = null;

            if (relativeFilePath != null && relativeFilePath.ProjectName.IsEmptyOrNull() && relativeFilePath.RelativeFilePath.IsEmptyOrNull())
                relativeFilePath = null;

            if ((absoluteFilePath != null) == (relativeFilePath != null))
                throw new UserException("You must specify either an absoluteFilePath or relativeFilePath, but not both");

            var codeMembers = new List<ModelCodeMember>();

            if (relativeFilePath != null)
            {
                foreach (var component in modelDataStore.GetAllComponents())
                {
                    if (component.DteName != relativeFilePath.ProjectName || component.SnapshotComponent == null)
                        continue;

                    var projectRelativeFilePath = component.SnapshotComponent.ProjFilePath
                        .Directory
                        .GetFile(relativeFilePath.RelativeFilePath, false);

                    if (projectRelativeFilePath.Exists())
                    {
                        codeMembers.AddRange(
                            modelDataStore.GetCodeMembersByFilePath(projectRelativeFilePath)
                                .Where(m => m.Component.DteName == relativeFilePath.ProjectName));
                    }
                }
            }
            else
                codeMembers.AddRange(modelDataStore.GetCodeMembersByFilePath(FilePath.FromAbsolutePath(absoluteFilePath)));

            if (codeMembers.Count == 0)
                throw new UserException("No project files could be found with the specified path");

            return codeMembers;
        }

        /// <summary>
        /// A null point list adds nothing; a null point inside the list yields a null test, which
        /// testCanBeReturned rejects.
        /// </summary>
        private static void addCoveringTests(Dictionary<TestName, ModelTest> testsByName, IEnumerable<IVisibleLineCoveragePoint> linePoints, McpTestSelector testFilter)
        {
            if (linePoints == null)
                return;

            foreach (var linePoint in linePoints)
            {
                var modelTest = linePoint?.GetTest();
                addTestIfMatched(testsByName, modelTest, testFilter);
            }
        }

        private static void addEnteringTests(Dictionary<TestName, ModelTest> testsByName, IEnumerable<EntryCoveragePoint> entryPoints, McpTestSelector testFilter)
        {
            if (entryPoints == null)
                return;

            foreach (var entryPoint in entryPoints)
                addTestIfMatched(testsByName, entryPoint.Test, testFilter);
        }

        /// <summary>
        /// The first model test seen under a TestName is kept and later ones are ignored, which
        /// merges line and entry coverage of the same test.
        /// </summary>
        private static void addTestIfMatched(Dictionary<TestName, ModelTest> testsByName, ModelTest modelTest, McpTestSelector testFilter)
        {
            if (!testCanBeReturned(modelTest, testFilter))
                return;

            if (!testsByName.ContainsKey(modelTest.TestName))
                testsByName.Add(modelTest.TestName, modelTest);
        }

        /// <summary>
        /// Null and removed tests are never returned; with no filter every other test passes,
        /// otherwise the selector decides.
        /// </summary>
        private static bool testCanBeReturned(ModelTest modelTest, McpTestSelector testFilter)
        {
            if (modelTest == null)
                return false;

            if (modelTest.IsRemoved)
                return false;

            return testFilter == null || testFilter.Matches(modelTest);
        }

        /// <summary>
        /// Turns a null point list into an empty array so callers can iterate without a null check.
        /// </summary>
        private static IEnumerable<ExceptionCoveragePoint> getExceptionCoveragePoints(ICoverageDocumentSource documentSource, int lineIndex)
        {
            return documentSource.GetExceptionCoveragePoints(lineIndex) ?? Array.Empty<ExceptionCoveragePoint>();
        }

        /// <summary>
        /// Converts every stack entry into a frame and records the positions of frames that sit on
        /// the requested file and line; for example, frames 0 and 3 on that line give
        /// MatchingFrameIndexes [0, 3]. The message comes from the first stack entry and is null
        /// when there are none.
        /// </summary>
        private static McpExceptionCoveringLine createExceptionCoveringLine(ModelTest modelTest, ParsedException parsedException, FilePath sourceFilePath, int lineNumber)
        {
            var frames = parsedException.StackEntries
                .Select(e => createExceptionStackFrame(e, sourceFilePath, lineNumber))
                .ToArray();

            return new McpExceptionCoveringLine
            {
                Test = new McpTest(modelTest),
                Message = parsedException.StackEntries.FirstOrDefault()?.Message,
                StackTrace = parsedException.UnparsedExceptionString,
                Frames = frames,
                MatchingFrameIndexes = frames
                    .Select((frame, index) => (Frame: frame, Index: index))
                    .Where(frame => frame.Frame.IsCoveringLine)
                    .Select(frame => frame.Index)
                    .ToArray()
            };
        }

        private static McpExceptionStackFrame createExceptionStackFrame(ExceptionStackEntry stackEntry, FilePath sourceFilePath, int lineNumber)
        {
            return new McpExceptionStackFrame
            {
                Message = stackEntry.Message,
                FilePath = stackEntry.CodeMemberFilePath == null ? null : stackEntry.CodeMemberFilePath.AbsolutePath,
                ClassMemberName = stackEntry.ClassMemberName,
                LineNumber = stackEntry.LineNumber,
                Level = stackEntry.Level,
                AvailableLevel = stackEntry.AvailableLevel,
                IsCoveringLine = stackEntryCoversLine(stackEntry, sourceFilePath, lineNumber)
            };
        }

        /// <summary>
        /// A frame covers the line only when its file path is non-null, equals the requested file
        /// under the == operator, and its LineNumber equals the caller's lineNumber.
        /// </summary>
        private static bool stackEntryCoversLine(ExceptionStackEntry stackEntry, FilePath sourceFilePath, int lineNumber)
        {
            return stackEntry.CodeMemberFilePath != null && stackEntry.CodeMemberFilePath == sourceFilePath && stackEntry.LineNumber == lineNumber;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt never shifts rows not yet visited. The list is
        /// changed in place, and the result tells the caller whether any row survived.
        /// </summary>
        private static bool pruneMetricsTreeRows(List<TreeGridRow> rows, McpMetricsTreeFilter fileFilter, Dictionary<string, ModelComponent> componentsByMetricsTreeId, Dictionary<string, ModelCodeMember> codeMembersByMetricsTreeId)
        {
            var containsMatchingRows = false;

            for (var index = rows.Count - 1; index >= 0; index--)
            {
                var keepRow = keepMetricsTreeRow((MetricsTreeRow)rows[index], fileFilter, componentsByMetricsTreeId, codeMembersByMetricsTreeId);

                if (!keepRow)
                    rows.RemoveAt(index);
                else
                    containsMatchingRows = true;
            }

            return containsMatchingRows;
        }

        /// <summary>
        /// A component row is dropped when its ID has no component or the project does not match;
        /// without a path filter its whole subtree is kept, and with one it survives only if some
        /// descendant does. A code member row is kept when its member matches the filter, and any
        /// other row kind is kept only while some child survives.
        /// </summary>
        private static bool keepMetricsTreeRow(MetricsTreeRow row, McpMetricsTreeFilter fileFilter, Dictionary<string, ModelComponent> componentsByMetricsTreeId, Dictionary<string, ModelCodeMember> codeMembersByMetricsTreeId)
        {
            if (row as MetricsComponentRow != null)
            {
                var component = componentsByMetricsTreeId.TryGet(row.Id);

                if (component == null || !fileFilter.MatchesProject(component))
                    return false;

                if (!fileFilter.HasPathFilter)
                    return true;

                return pruneMetricsTreeRows(row.ChildRows, fileFilter, componentsByMetricsTreeId, codeMembersByMetricsTreeId);
            }

            if (row as MetricsCodeMemberRow != null)
            {
                var codeMember = codeMembersByMetricsTreeId.TryGet(row.Id);
                return codeMember != null && fileFilter.MatchesCodeMember(codeMember);
            }

            return pruneMetricsTreeRows(row.ChildRows, fileFilter, componentsByMetricsTreeId, codeMembersByMetricsTreeId);
        }

        /// <summary>
        /// Emits nodes depth-first: the solution, then each project followed by all of its file
        /// rows, with intermediate rows flattened away. A project P with folder F holding files a
        /// and b gives solution at depth 0, P at depth 1 with ChildCount 2, then a and b at depth
        /// 2.
        /// </summary>
        private static void addMetricsTreeNodes(List<McpMetricsTreeNode> nodes, MetricsSolutionRow solutionRow, Dictionary<string, ModelComponent> componentsByMetricsTreeId, Dictionary<string, ModelCodeMember> codeMembersByMetricsTreeId)
        {
            nodes.Add(createSolutionMetricsTreeNode(solutionRow));

            // The cast relies on every solution child being a component row, which holds because
            // only component rows were added to it.
            foreach (var componentRow in solutionRow.ChildRows.Cast<MetricsComponentRow>())
            {
                var fileRows = getFileRows(componentRow).ToArray();
                nodes.Add(createProjectMetricsTreeNode(componentRow, componentsByMetricsTreeId, fileRows.Length));

                foreach (var fileRow in fileRows)
                {
                    nodes.Add(createFileMetricsTreeNode(fileRow, codeMembersByMetricsTreeId));
                }
            }
        }

        /// <summary>
        /// Yields code member rows in tree order, recursing into any other row; a code member row's
        /// own children are never searched.
        /// </summary>
        private static IEnumerable<MetricsCodeMemberRow> getFileRows(MetricsTreeRow row)
        {
            foreach (MetricsTreeRow childRow in row.ChildRows)
            {
                if (childRow is MetricsCodeMemberRow fileRow)
                {
                    yield return fileRow;
                    continue;
                }

                foreach (var descendantFileRow in getFileRows(childRow))
                {
                    yield return descendantFileRow;
                }
            }
        }

        private static McpMetricsTreeNode createSolutionMetricsTreeNode(MetricsSolutionRow row)
        {
            // ChildCount is the number of component rows left after pruning.
            return createMetricsTreeNode(row, McpMetricsTreeNodeKind.Solution, 0, row.ChildRows.Count);
        }

        private static McpMetricsTreeNode createProjectMetricsTreeNode(MetricsTreeRow row, Dictionary<string, ModelComponent> componentsByMetricsTreeId, int childCount)
        {
            // The component is found by walking up from the row, and the node keeps no project
            // name or path when none is found.
            var component = getComponentForMetricsTreeRow(row, componentsByMetricsTreeId);
            var node = createMetricsTreeNode(row, McpMetricsTreeNodeKind.Project, 1, childCount);

            if (component != null)
            {
                node.ProjectName = component.DteName;
                node.AbsolutePath = component.SnapshotComponent.ProjFilePath.AbsolutePath;
            }

            return node;
        }

        private static McpMetricsTreeNode createFileMetricsTreeNode(MetricsTreeRow row, Dictionary<string, ModelCodeMember> codeMembersByMetricsTreeId)
        {
            var codeMember = codeMembersByMetricsTreeId.TryGet(row.Id);
            var node = createMetricsTreeNode(row, McpMetricsTreeNodeKind.File, 2, 0);

            if (codeMember != null)
            {
                node.ProjectName = codeMember.Component.DteName;
                node.AbsolutePath = codeMember.FilePath.AbsolutePath;
                // RelativePath is computed against the owning project's directory, the same base
                // that project-relative path arguments are resolved against.
                node.RelativePath = codeMember.FilePath.MakeRelativeTo(codeMember.Component.SnapshotComponent.ProjFilePath.Directory);
            }

            return node;
        }

        private static McpMetricsTreeNode createMetricsTreeNode(MetricsTreeRow row, McpMetricsTreeNodeKind kind, int depth, int childCount)
        {
            return new McpMetricsTreeNode
            {
                NodeId = row.Id,
                Depth = depth,
                Kind = kind,
                Name = row.Name,
                ChildCount = childCount,
                CodeLines = row.CodeLines,
                CompiledLines = row.CompiledLines,
                CoveredLines = row.CoveredLines,
                UncoveredLines = row.UncoveredLines,
                ExcludedLines = row.ExcludedLines,
                CodeCoveragePercentage = toPercentage(row.CodeCoveragePercentage),
                IsExcludedFromAggregation = row.IsExcludedFromAggregation
            };
        }

        /// <summary>
        /// Walks the Parent chain from the row upwards and returns the first row whose ID maps to a
        /// component, or null at the root.
        /// </summary>
        private static ModelComponent getComponentForMetricsTreeRow(MetricsTreeRow row, Dictionary<string, ModelComponent> componentsByMetricsTreeId)
        {
            for (var currentRow = row; currentRow != null; currentRow = currentRow.Parent as MetricsTreeRow)
            {
                var component = componentsByMetricsTreeId.TryGet(currentRow.Id);

                if (component != null)
                    return component;
            }

            return null;
        }

        /// <summary>
        /// Scales a ratio to a percentage, so 0.875 becomes 87.5, and keeps null as null for rows
        /// with no coverable code.
        /// </summary>
        private static decimal? toPercentage(decimal? ratio)
        {
            if (!ratio.HasValue)
                return null;

            return ratio.Value * 100m;
        }

        /// <summary>
        /// Counts only tests that have execution output, are not removed and pass filterTargets.
        /// Each test falls into one of four buckets by pass state and freshness, where out of date
        /// also covers a test currently executing. Execution times are summed, the maximum is
        /// tracked, and the average is total over count: times 30 and 10 give total 40, max 30 and
        /// average 20. No counted test returns null.
        /// </summary>
        private static McpLinePerformanceLine createLinePerformanceRow(ModelComponent modelComponent, ModelCodeMember codeMember, string[] sourceLines, int lineIndex, IEnumerable<IVisibleLineCoveragePoint> linePoints, HashSet<TestName> filterTargets)
        {
            var linePerformanceRow = new McpLinePerformanceLine
            {
                ProjectName = modelComponent.DteName,
                FilePath = codeMember.FilePath.AbsolutePath,
                LineNumber = lineIndex + 1,
                LineText = sourceLines.Length > lineIndex ? sourceLines[lineIndex].Trim() : ""
            };

            foreach (var linePoint in linePoints)
            {
                var modelTest = linePoint?.GetTest();

                if (modelTest == null)
                    continue;

                if (filterTargets != null && !filterTargets.Contains(modelTest.TestName))
                    continue;

                var executionOutput = modelTest.ExecutionOutput;

                if (executionOutput == null || modelTest.IsRemoved)
                    continue;

                // A test with tasks still executing it is counted as out of date even if
                // IsOutOfDate is false.
                var outOfDate = modelTest.IsOutOfDate.Value || modelTest.NumberOfTasksExecutingThisTest > 0;

                if (outOfDate && executionOutput.IsPass)
                    linePerformanceRow.OutOfDatePassingTestCount++;
                else if (executionOutput.IsPass)
                    linePerformanceRow.CurrentPassingTestCount++;
                else if (outOfDate)
                    linePerformanceRow.OutOfDateFailingTestCount++;
                else
                    linePerformanceRow.CurrentFailingTestCount++;

                var executionTime = linePoint.GetExecutionTime();
                linePerformanceRow.TotalExecutionTimeMilliseconds += executionTime;

                if (executionTime > linePerformanceRow.MaxExecutionTimeMilliseconds)
                    linePerformanceRow.MaxExecutionTimeMilliseconds = executionTime;

                linePerformanceRow.CoveringTestCount++;
            }

            if (linePerformanceRow.CoveringTestCount == 0)
                return null;

            // The cast makes the division floating-point, and the null return above guarantees
            // CoveringTestCount is not zero here.
            linePerformanceRow.AverageExecutionTimeMilliseconds = (double) linePerformanceRow.TotalExecutionTimeMilliseconds / linePerformanceRow.CoveringTestCount;
            return linePerformanceRow;
        }
    }
}
