/*
 * Exposes MCP tools that all work on one stored test selection. SetTestSelection replaces the
 * contents of the McpTestSelectionContext. The other selection-dependent tools turn that context
 * into a selector with CreateSelector and forward it to the shared McpControlSurface. The two
 * recorded-execution tools go instead to an McpRdiControlSurface built over the same context. Only
 * the selection change and the detail page are run through McpCoreThread.Execute; the forwarding
 * tools call the control surfaces directly on the caller's thread. Callers are expected to set a
 * selection first, and the paged tools pass their startIndex and maxCount through
 * McpTestSelectionState.ValidatePaging before doing any work.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Client.MCP
{
	public class McpSelectionControlSurface
	{
		/// <summary>
		/// Shared control surface that carries out run, churn, pin and coverage queries for
		/// whatever selector this class builds from the stored selection.
		/// </summary>
		private readonly McpControlSurface _surface;
		/// <summary>
		/// Handles SelectRDIFrame and GetDataPointValues. It is constructed over the same
		/// _selection instance, so RDI work follows the selection set through SetTestSelection
		/// without a selector being passed.
		/// </summary>
		private readonly McpRdiControlSurface _rdi;
		/// <summary>
		/// The single selection owned by this instance. It is created with the instance and never
		/// reassigned; only its contents change through Set.
		/// </summary>
		private readonly McpTestSelectionContext _selection = new McpTestSelectionContext();

		/// <summary>
		/// Only the control surface comes from outside. Each instance builds its own selection
		/// context and RDI surface, so two instances never share a selection.
		/// </summary>
		public McpSelectionControlSurface(McpControlSurface surface)
		{
			_surface = surface;
			// The field initializer for _selection has already run at this point, so the RDI
			// surface receives the live context rather than null.
			_rdi = new McpRdiControlSurface(_selection);
		}

		[McpTool("Replaces this engine session's current test selection using a typed filter. Supply a nonempty filter or explicit allLoadedTests. Every selector-dependent tool uses this selection until it is replaced or cleared by a source, project, discovery, or session change. For recorded-execution debugging, select the relevant executable tests, then call SelectRDIFrame with a source file and line inside the method.", ReadOnlyHint = false, DestructiveHint = false, IdempotentHint = true)]
		public McpTestSelection SetTestSelection(
			[McpToolParameter("Complete typed test filter. Omit only when allLoadedTests is true.")] McpTestSelector filter = null,
			[McpToolParameter("Explicitly select every currently loaded test node; cannot be combined with filter criteria.")] bool allLoadedTests = false)
		{
			// Filled inside the lambda handed to McpCoreThread.Execute. The method returns
			// whatever that lambda stored, or null if it never ran.
			McpTestSelection selection = null;
			// No argument checks are made here; filter and allLoadedTests reach Set exactly as the
			// caller supplied them, defaults included.
			McpCoreThread.Execute(() => { selection = _selection.Set(filter, allLoadedTests); });
			return selection;
		}

		[McpTool("Returns a bounded page of current details for this engine session's current test selection. Call SetTestSelection first. The selection remains unchanged between pages unless it is explicitly replaced or cleared by a graph change.", ReadOnlyHint = true, DestructiveHint = false)]
		public McpTestSelectionPage GetTestDetails(
			[McpToolParameter("Zero-based first item; defaults to 0.", Minimum = 0)] int startIndex = 0,
			[McpToolParameter("Page size from 1 to 500; defaults to 100.", Minimum = 1, Maximum = 500)] int maxCount = 100)
		{
			// Paging limits are checked on the caller's thread, ahead of the core-thread call that
			// reads the page.
			McpTestSelectionState.ValidatePaging(startIndex, maxCount);
			McpTestSelectionPage page = null;
			// Unlike the other paged tools in this class, the page comes from the selection
			// context itself rather than from _surface.
			McpCoreThread.Execute(() => { page = _selection.GetTestDetails(startIndex, maxCount); });
			return page;
		}

		[McpTool("Queues tests in this engine session's current test selection using normal NCrunch execution eligibility and returns queued task IDs. Call SetTestSelection first; this does not re-evaluate the filter.")]
		public Guid[] RunTests()
		{
			// A new selector is built from the stored selection on every call. The task IDs
			// returned are the array from _surface.RunTests, unchanged.
			return _surface.RunTests(_selection.CreateSelector());
		}

		[McpTool("Repeatedly runs eligible tests in this engine session's current test selection, stopping each test after failure. Call SetTestSelection first. The current finite selection is used; future tests are not added automatically.")]
		public void ActivateChurnMode()
		{
			// Same selector pattern as RunTests, but nothing is returned; what churning does is
			// left entirely to _surface.ActivateChurnMode.
			_surface.ActivateChurnMode(_selection.CreateSelector());
		}

		[McpTool("Pins tests in this engine session's current test selection and returns the matched node count. Call SetTestSelection first; read updated details separately with GetTestDetails.", DestructiveHint = false, IdempotentHint = true)]
		public int PinTests()
		{
			// The tool returns only a count: the length of the array that _surface.PinTests
			// returns, not the pinned nodes themselves.
			return _surface.PinTests(_selection.CreateSelector()).Length;
		}

		[McpTool("Unpins tests in this engine session's current test selection and returns the matched node count. Call SetTestSelection first; read updated details separately with GetTestDetails.", DestructiveHint = false, IdempotentHint = true)]
		public int UnpinTests()
		{
			// Mirrors PinTests; the count is the length of the array returned by
			// _surface.UnpinTests.
			return _surface.UnpinTests(_selection.CreateSelector()).Length;
		}

		[McpTool("Returns a bounded page of performance lines contributed by this engine session's current test selection. Call SetTestSelection first.", ReadOnlyHint = true, DestructiveHint = false)]
		public McpLinePerformancePage GetLinePerformance(
			[McpToolParameter("Zero-based first item; defaults to 0.", Minimum = 0)] int startIndex = 0,
			[McpToolParameter("Page size from 1 to 500; defaults to 100.", Minimum = 1, Maximum = 500)] int maxCount = 100)
		{
			// Validation comes before the selector is created. The page object from _surface is
			// returned as is.
			McpTestSelectionState.ValidatePaging(startIndex, maxCount);
			return _surface.GetLinePerformance(_selection.CreateSelector(), startIndex, maxCount);
		}

		[McpTool("Returns a bounded page of tests in this engine session's current test selection covering a source line. Call SetTestSelection first. To inspect values and calls recorded at that location, select the relevant tests and use SelectRDIFrame; coverage alone does not establish that RDI recordings exist.", ReadOnlyHint = true, DestructiveHint = false)]
		public McpTestsCoveringLinePage GetTestsCoveringLine(
			[McpToolParameter("Absolute source path; specify this or relativeFilePath, not both.")] string absoluteFilePath = null,
			McpRelativeFilePath relativeFilePath = null,
			[McpToolParameter("One-based source line number.", IsRequired = true, Minimum = 1)] int lineNumber = 0,
			[McpToolParameter("Zero-based first item; defaults to 0.", Minimum = 0)] int startIndex = 0,
			[McpToolParameter("Page size from 1 to 500; defaults to 100.", Minimum = 1, Maximum = 500)] int maxCount = 100)
		{
			// Apart from paging, every argument is forwarded as received. This includes both path
			// parameters, whichever of them is null, and lineNumber, whose default is 0.
			McpTestSelectionState.ValidatePaging(startIndex, maxCount);
			return _surface.GetTestsCoveringLine(absoluteFilePath, relativeFilePath, lineNumber, _selection.CreateSelector(), startIndex, maxCount);
		}

		[McpTool("Returns a bounded page of exceptions from this engine session's current test selection covering a source line. Call SetTestSelection first.", ReadOnlyHint = true, DestructiveHint = false)]
		public McpExceptionsCoveringLinePage GetExceptionsCoveringLine(
			[McpToolParameter("Absolute source path; specify this or relativeFilePath, not both.")] string absoluteFilePath = null,
			McpRelativeFilePath relativeFilePath = null,
			[McpToolParameter("One-based source line number.", IsRequired = true, Minimum = 1)] int lineNumber = 0,
			[McpToolParameter("Zero-based first item; defaults to 0.", Minimum = 0)] int startIndex = 0,
			[McpToolParameter("Page size from 1 to 500; defaults to 100.", Minimum = 1, Maximum = 500)] int maxCount = 100)
		{
			// Same forwarding as GetTestsCoveringLine: the same location and selector, but the
			// query is for exceptions rather than covering tests.
			McpTestSelectionState.ValidatePaging(startIndex, maxCount);
			return _surface.GetExceptionsCoveringLine(absoluteFilePath, relativeFilePath, lineNumber, _selection.CreateSelector(), startIndex, maxCount);
		}

		[McpTool("Returns a bounded page of coverage metrics contributed by this engine session's current test selection. Call SetTestSelection first.", ReadOnlyHint = true, DestructiveHint = false)]
		public McpMetricsTreePage GetMetricsTree(
			McpMetricsTreeFilter codeFilter = null,
			[McpToolParameter("Zero-based first item; defaults to 0.", Minimum = 0)] int startIndex = 0,
			[McpToolParameter("Page size from 1 to 500; defaults to 100.", Minimum = 1, Maximum = 500)] int maxCount = 100)
		{
			// codeFilter may be null, which is its default; it is passed on to _surface together
			// with the selector and paging values.
			McpTestSelectionState.ValidatePaging(startIndex, maxCount);
			return _surface.GetMetricsTree(_selection.CreateSelector(), codeFilter, startIndex, maxCount);
		}

		[McpTool("Returns up to 500 source lines with coverage contributed by this engine session's current test selection. Call SetTestSelection first. Specify exactly one file path selector and omit the unused path argument.", ReadOnlyHint = true, DestructiveHint = false)]
		public McpFileDetails GetFileDetails(
			[McpToolParameter("Absolute path of a source file in the loaded solution. Specify this or relativeFilePath, not both; omit when using relativeFilePath.")] string absoluteFilePath = null,
			[McpToolParameter("Project name and project-relative source file path. Specify this or absoluteFilePath, not both; omit when using absoluteFilePath.")] McpRelativeFilePath relativeFilePath = null,
			[McpToolParameter("One-based first source line; defaults to line 1.", Minimum = 1)] int startLineNumber = 1,
			[McpToolParameter("Exclusive one-based end line for paging. Specify 0 or omit to return up to 100 lines from startLineNumber; maximum 500 lines.", Minimum = 0)] int endLineNumber = 0)
		{
			// The range check accepts endLineNumber 0 as the default page. Otherwise it accepts an
			// exclusive end that is greater than startLineNumber and no more than 500 lines past
			// it. Example: start 10 with end 510 spans 500 lines and passes; end 511 spans 501 and
			// throws; end 10 throws because the range would be empty; any start below 1 throws.
			if (startLineNumber < 1 || endLineNumber < 0 || (endLineNumber != 0 && (endLineNumber <= startLineNumber || endLineNumber - (long)startLineNumber > 500)))
			{
				// Thrown before any selector is built, so an invalid range never reaches _surface.
				throw new UserException("Specify a positive startLineNumber and an exclusive endLineNumber within 500 lines, or zero for the default page.");
			}
			// An endLineNumber of 0 is forwarded as 0, not converted to a concrete end line here.
			return _surface.GetFileDetails(absoluteFilePath, relativeFilePath, startLineNumber, endLineNumber, _selection.CreateSelector());
		}

		[McpTool("Inspects recorded runtime execution (Runtime Data Inspection, RDI) to explain an unexpected value, branch, call or loop iteration without rerunning tests. Call SetTestSelection first, then supply absoluteFilePath and a lineNumber inside the method. A frame is one recorded method invocation or loop iteration; the result shows only its own executedLines and values, with IDs for calls and nested loop groups. To find a bad execution: copy a returned dataPointId into GetDataPointValues, then pass that ID and an interesting value in dataPointFilters here; inspect the matching frame before attributing the value to a particular test or call. If a discovered value has no matching frame under the test cap, use maxTests=0. Follow a returned navigation ID via scopeFrameId. Read testName, totalFrameCount, selectedTestCount, aggregationTestCount and message: method invocations are aggregated across at most 30 selected tests by default, but each displayed frame belongs to one test. Recordings must already exist. If no frame is available, read message to distinguish missing data from no matching execution; check the source location and filters before rerunning. Collection requires NCrunch Enable RDI and Instrument output assembly for the relevant projects, plus RDI storage settings on the executing machine. These inspection tools neither enable collection nor run tests; if recordings are missing, ask the user to check collection settings, then rerun the relevant tests with RunTests and use WaitForEngineWorkCompleted before retrying. The frame is retained for this engine session. IDs are opaque: copy them, do not construct them. After selection, source or test-result changes, reopen by source location to obtain fresh IDs.", ReadOnlyHint = false, DestructiveHint = false)]
		public McpRdiFrame SelectRDIFrame(
			[McpToolParameter("Absolute source document path. Use this together with lineNumber to select a method; do not combine with scopeFrameId.")] string absoluteFilePath = null,
			[McpToolParameter("One-based source line inside the method. Required with absoluteFilePath.", Minimum = 0)] int lineNumber = 0,
			[McpToolParameter("Copy a returned scopeFrameId, parentFrameId, callerFrameId, callTargetFrameId or subFrames scopeFrameId here to navigate. Opaque BASE64 ID belonging to the displayed test, not all aggregated tests. Do not combine with a source path. For a loop group, omit frameIndex to open its first returned iteration or supply a zero-based iteration index.")] string scopeFrameId = null,
			[McpToolParameter("Without scopeFrameId, selects a zero-based matching method invocation across the aggregation; omit (-1) for the first. With a retained loop ID, selects a zero-based sibling iteration; omit for the exact identified frame. Not an index into executedLines. To change method invocation, omit scopeFrameId and the source location to reuse the current method.", Minimum = -1)] int frameIndex = -1,
			[McpToolParameter("Maximum selected executable tests considered for method-frame aggregation, in stable test-ID order; defaults to 30. Use 0 for all. Counts describe tests considered, not tests with available recordings. Does not limit GetDataPointValues or expand navigation by scopeFrameId beyond its one recorded test.", Minimum = 0)] int maxTests = 30,
			[McpToolParameter("Restrict matching executions using dataPointIds exposed by the current frame and recorded value strings. Omit the source path and scopeFrameId to filter invocations of the current method. Omit filters to preserve them during ID/index navigation; [] clears them. A new source location starts unfiltered unless filters are supplied explicitly. Filters do not restrict GetDataPointValues.")] McpRdiDataPointFilter[] dataPointFilters = null,
			[McpToolParameter("Maximum engine response wait in milliseconds; defaults to 60000.", Minimum = 1)] int timeoutMilliseconds = 60000)
		{
			// Every argument goes to the RDI surface unchecked, including the defaults: frameIndex
			// -1, the 30-test cap and the 60000 ms timeout. No selector is created here because
			// the RDI surface was built over _selection.
			return _rdi.SelectRDIFrame(absoluteFilePath, lineNumber, scopeFrameId, frameIndex, maxTests, dataPointFilters, timeoutMilliseconds);
		}

		[McpTool("Explores recorded values of one variable, parameter or return value across ALL frames for the entire current test selection, not just the displayed invocation or loop. SelectRDIFrame must first expose the dataPointId. Its dataPointFilters and maxTests cap do NOT restrict this search. To locate an unexpected execution, find a value here, then use the ID and value in SelectRDIFrame dataPointFilters and inspect the matching frame; these values have no per-occurrence test or frame identity. search is a case-sensitive substring match before the 10000-value engine limit. deduplicate=true requests distinct values; false preserves occurrences. Results are cached and paged, not a chronological execution trace. Check message and dataValueLimitReached before claiming completeness: hasMore=false only ends the available pages, and further paging cannot bypass the engine cap. Narrow search or the test selection when limited; reselect a frame after changing tests. Calls without recorded return values have no searchable values. These tools inspect existing recordings and do not enable collection or run tests. New results, source changes or frame/test selection invalidate the cached pages.", ReadOnlyHint = true, DestructiveHint = false)]
		public McpRdiDataPointValues GetDataPointValues(
			[McpToolParameter("Opaque BASE64 dataPointId copied from the current SelectRDIFrame response. Identifies a recorded variable, parameter or return value, not a navigation target; do not pass callTargetFrameId.", IsRequired = true)] string dataPointId,
			[McpToolParameter("Zero-based first value.", Minimum = 0)] int startIndex = 0,
			[McpToolParameter("Page size from 1 to 500; defaults to 100.", Minimum = 1, Maximum = 500)] int maxCount = 100,
			[McpToolParameter("Request distinct recorded values instead of every occurrence; defaults to false. Engine deduplication is applied before its cap; returned text is also deduplicated case-sensitively before paging. A capped result need not contain every distinct value.")] bool deduplicate = false,
			[McpToolParameter("Maximum engine response wait in milliseconds; defaults to 60000.", Minimum = 1)] int timeoutMilliseconds = 60000,
			[McpToolParameter("Case-sensitive substring of the recorded value text, matched before the 10000-value limit. Copy text from returned values, not a source-code expression. Omit or use an empty string for all values; use the full token (null) to include recorded nulls. A substring such as null does not match a recorded null, though it can match non-null text.")] string search = null)
		{
			// As with SelectRDIFrame, there is no paging validation or selector creation in this
			// class. Paging, deduplication, timeout and search text all go straight to the RDI
			// surface.
			return _rdi.GetDataPointValues(dataPointId, startIndex, maxCount, deduplicate, timeoutMilliseconds, search);
		}
	}
}
