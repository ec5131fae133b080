/*
 * Lets a caller pick one frame of the runtime recording of the currently selected tests, and then
 * page through the recorded values of one data point in that frame. Each public operation holds
 * _rdiOperationLock and does its model work inside McpCoreThread.Execute. It publishes a request
 * event, waits for the reply outside that block, then re-enters to check that the generation
 * counter and each test's ExecutionOutput reference are unchanged before it stores anything.
 * invalidateRdi drops the retained presentation, frame and value cache when the selection changes
 * or a covered test gets new results. GetDataPointValues depends on a frame already chosen by
 * SelectRDIFrame, because its filters are built from that frame and its presentation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.Indexes.Rdi;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.RuntimeDataInspection.Aggregation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Events;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.MCP
{
    public class McpRdiControlSurface
    {
        private readonly McpTestSelectionContext _selection;
        /// <summary>
        /// The last accepted presentation; it is reused for frame-ID lookups, as the default filter
        /// set, and as the source line and document for filter contexts.
        /// </summary>
        private PresentableRdiScopeFrame _rdiPresentation;
        /// <summary>
        /// Frame inside _rdiPresentation that data-point operations work on; contextualRdiFilter
        /// rejects data points this frame does not expose.
        /// </summary>
        private RdiScopeFrame _selectedRdiFrame;
        /// <summary>
        /// Receives the reply events routed by the constructor's subscriptions; set just before
        /// publishing and cleared by finishRdiRequest.
        /// </summary>
        private McpRdiRequest _pendingRdiRequest;
        /// <summary>
        /// Tests covered by the pending request; new results for any of them invalidate the
        /// retained state.
        /// </summary>
        private HashSet<TestName> _pendingRdiTests;
        /// <summary>
        /// Snapshot of each test's ExecutionOutput object at the time the retained state was
        /// stored; it is compared by reference, not by value.
        /// </summary>
        private Dictionary<TestName, object> _rdiExecutionOutputs;
        /// <summary>
        /// Incremented by each invalidation, so an operation that captured an older value before
        /// waiting knows its reply is stale.
        /// </summary>
        private int _rdiGeneration;
        private int _rdiSelectedTestCount;
        private int _rdiAggregationTestCount;
        private bool _rdiIsAggregation;
        /// <summary>
        /// Ordered names of the tests behind the retained presentation, compared element by element
        /// in matchesRetainedMethod.
        /// </summary>
        private TestName[] _rdiFrameTests;
        /// <summary>
        /// Cached formatted values for one data point; the cache key is the ID, search text and
        /// deduplication flag stored below.
        /// </summary>
        private string[] _rdiValues;
        private string _rdiValuesDataPointId;
        private string _rdiValuesSearch;
        private string _rdiValuesMessage;
        private bool _rdiValuesDeduplicated;
        private bool _rdiValuesLimited;
        /// <summary>
        /// Serializes the two public operations, so at most one of them fills _pendingRdiRequest at
        /// a time.
        /// </summary>
        private readonly object _rdiOperationLock = new object();

        public McpRdiControlSurface(McpTestSelectionContext selection)
        {
            _selection = selection;
            _selection.Changed += invalidateRdi;
            // With no pending request the null-conditional drops the reply, so late replies after
            // finishRdiRequest have no effect.
            EventRouter.SubscribeTo<RdiScopeFrameProvidedEvent>(e => _pendingRdiRequest?.Complete(e.PresentableFrame.RequestId, e.PresentableFrame));
            EventRouter.SubscribeTo<RdiDataPointSearchProvidedEvent>(e => _pendingRdiRequest?.Complete(e.ProgressActivityId, e));
            // New results for a test in the snapshot or the pending set clear the retained state
            // and call Invalidate on any pending request.
            EventRouter.SubscribeTo<TestResultsRegisteredEvent>(e =>
            {
                if((_rdiExecutionOutputs != null && _rdiExecutionOutputs.ContainsKey(e.Test)) || (_pendingRdiTests != null && _pendingRdiTests.Contains(e.Test)))
                    invalidateRdi();
            });
        }

        private void invalidateRdi()
        {
            // Clearing the fields alone would not stop an operation already waiting; the bumped
            // generation makes its later check fail.
            _rdiGeneration++;
            _rdiPresentation = null;
            _selectedRdiFrame = null;
            _rdiExecutionOutputs = null;
            _rdiValues = null;
            _pendingRdiRequest?.Invalidate();
        }

        private ModelTest[] selectedRdiTests()
        {
            // Ordinal ordering by UniqueId gives a stable test order, so maxTests always takes the
            // same subset and matchesRetainedMethod can compare lists with SequenceEqual.
            var selector = _selection.CreateSelector();
            selector.ValidateSelection();
            // Dropping a stale snapshot first means the rest of the call never reuses frames
            // recorded by outputs that have since been replaced.
            validateRdiSnapshot();
            var tests = ServiceLocator.Get<IModelDataStore>().AllTests
                .Where(t => !t.TestName.IsFixtureTest && selector.Matches(t)).OrderBy(t => t.TestName.UniqueId, StringComparer.Ordinal).ToArray();
            if(tests.Length == 0) throw new UserException("No executable tests are selected. Call SetTestSelection with one or more tests first.");
            return tests;
        }

        private void validateRdiSnapshot()
        {
            // No retained snapshot, so there is nothing to compare.
            if(_rdiExecutionOutputs == null) return;

            var data = ServiceLocator.Get<IModelDataStore>();
            // A rerun test gets a new ExecutionOutput object, and a removed test yields null
            // through ?., so either case fails ReferenceEquals and triggers invalidation.
            if(_rdiExecutionOutputs.Any(t => !ReferenceEquals(data.GetTest(t.Key)?.ExecutionOutput, t.Value)))
                invalidateRdi();
        }

        public McpRdiFrame SelectRDIFrame(string absoluteFilePath = null, int lineNumber = 0, string scopeFrameId = null,
            int frameIndex = -1, int maxTests = 30, McpRdiDataPointFilter[] dataPointFilters = null, int timeoutMilliseconds = 60000)
        {
            // frameIndex -1 means "no index"; it is later turned into 0 by Math.Max where an
            // unsigned index is needed.
            if(frameIndex < -1 || maxTests < 0 || timeoutMilliseconds < 1)
                throw new UserException("frameIndex must be -1 or nonnegative, maxTests must be nonnegative, and timeoutMilliseconds must be positive.");
            if(absoluteFilePath != null && scopeFrameId != null)
                throw new UserException("Specify a source location or scopeFrameId, not both.");
            // && binds tighter than ||: lineNumber 5 without a path is rejected, a path with
            // lineNumber 0 is rejected, and neither given (lineNumber 0) is allowed.
            if(absoluteFilePath == null && lineNumber != 0 || absoluteFilePath != null && lineNumber < 1)
                throw new UserException("Specify a positive lineNumber together with absoluteFilePath.");

            // An absent scopeFrameId becomes the empty identifier, and the IsNull checks below use
            // that to choose the source-line path.
            var identifier = scopeFrameId == null ? RdiScopeFrameIdentifier.Empty : McpRdiIdentifier.DecodeFrame(scopeFrameId);
            FilePath sourcePath = null;
            // The path is converted before taking the lock, and any conversion failure becomes one
            // user-facing message.
            if(absoluteFilePath != null) { try { sourcePath = FilePath.FromAbsolutePath(absoluteFilePath); } catch(Exception) { throw new UserException("absoluteFilePath must be a valid absolute source path."); } }
            lock(_rdiOperationLock)
            using(var request = new McpRdiRequest())
            {
                // These locals carry values between the three core-thread steps, because the wait
                // happens outside McpCoreThread.Execute.
                McpRdiFrame result = null;
                var requested = false;
                int generation = 0, selectedTestCount = 0;
                bool isAggregation = false;
                int expectedFilterCount = 0;
                Dictionary<TestName, object> requestOutputs = null;
                ModelTest[] requestTests = null;
                try
                {
                    McpCoreThread.Execute(() => {
                    var tests = selectedRdiTests();
                    selectedTestCount = tests.Length;
                    var filters = createRdiFilters(dataPointFilters, sourcePath != null);
                    expectedFilterCount = filters.Length;
                    var hasCustomFilters = dataPointFilters != null;
                    // Fast path: a frame ID found in the retained presentation is selected without
                    // a new request. Custom filters force a request because they can change which
                    // frames exist.
                    if(!identifier.IsNull() && _rdiPresentation != null && !hasCustomFilters)
                    {
                        var frame = findFrame(_rdiPresentation, identifier);
                        if(frame != null)
                        {
                            _selectedRdiFrame = selectRetainedIteration(frame, frameIndex);
                            // The value cache's key does not include the frame, so it is cleared
                            // when the frame changes.
                            _rdiValues = null;
                            result = selectedRdiResult();
                            return;
                        }
                    }

                    SelectedDocumentLine line;
                    if(!identifier.IsNull())
                    {
                        // A frame ID belongs to the retained presentation's test; with nothing
                        // retained it is only usable when exactly one test is selected.
                        var testName = _rdiPresentation?.Test?.TestName;
                        if(testName == null && tests.Length != 1)
                            throw new UserException("This frame ID does not identify a test. Select a source location first, or select exactly one test.");
                        var test = testName == null ? tests[0] : ServiceLocator.Get<IModelDataStore>().GetTest(testName);
                        if(test?.ExecutionOutput == null)
                            throw new UserException("The frame's test has no runtime recording. Select a source location again.");
                        requestTests = new[] { test };
                        // The source line is recovered from the recorded scope, since the caller
                        // supplied only a frame ID.
                        line = sourceLineForIdentifier(test, identifier);
                        if(frameIndex >= 0) throw new UserException("frameIndex with scopeFrameId requires a retained loop group. Select the exact frame ID first.");
                    }
                    else
                    {
                        // maxTests 0 includes every test; otherwise, for example, 50 selected
                        // tests with maxTests 30 send the first 30 in UniqueId order.
                        requestTests = maxTests == 0 ? tests : tests.Take(maxTests).ToArray();
                        // Without a path the retained line is reused, so a call with only new
                        // filters or frameIndex re-queries the same method.
                        line = sourcePath == null ? _rdiPresentation?.SelectedLine : new SelectedDocumentLine(sourcePath, lineNumber);
                        if(line == null) throw new UserException("Select a method using absoluteFilePath and lineNumber first.");
                    }
                    // The generation is captured before publishing, so invalidations during the
                    // wait are detected afterwards.
                    generation = _rdiGeneration;
                    requestOutputs = requestTests.ToDictionary(t => t.TestName, t => (object)t.ExecutionOutput);
                    // Aggregation depends on the selected count, not the requested count: 2
                    // selected tests with maxTests 1 still aggregate over one test.
                    isAggregation = identifier.IsNull() && tests.Length > 1;

                    // Skips the request when the retained top frame already covers this line with
                    // the same frame index, document, test list and filters.
                    if(identifier.IsNull() && matchesRetainedMethod(line, (uint)Math.Max(0, frameIndex), filters, requestTests))
                    {
                        _selectedRdiFrame = _rdiPresentation.TopFrame;
                        result = selectedRdiResult();
                        return;
                    }

                    // The request is registered before publishing so that the reply handlers can
                    // find it.
                    _pendingRdiRequest = request;
                    _pendingRdiTests = new HashSet<TestName>(requestTests.Select(t => t.TestName));
                    requested = true;
                    if(identifier.IsNull() && tests.Length > 1)
                        EventRouter.Publish(new RdiScopeFrameAggregationRequestedEvent(requestTests.Select(t => t.TestName).ToArray(), line, (uint)Math.Max(0, frameIndex), filters, Point.Empty, request.RequestId,
                            RdiScopeDurableId.Empty, false));
                    else
                        EventRouter.Publish(new RdiScopeFrameRequestedEvent(new UiScopeFrameIdentifier(line, (uint)Math.Max(0, frameIndex), requestTests[0].TestName), filters, Point.Empty, request.RequestId,
                            RdiScopeFrameIdentifier.Empty, RdiScopeDurableId.Empty, identifier, false));
                    });
                    // A fast path already produced the result, so there is no reply to wait for.
                    if(!requested) return result;
                    var presentation = (PresentableRdiScopeFrame)request.Wait(timeoutMilliseconds);
                    McpCoreThread.Execute(() => {
                    _selection.ValidateGraph();
                    // Rejects the reply if any invalidation happened or any requested test's
                    // ExecutionOutput was replaced while waiting.
                    if(generation != _rdiGeneration || requestOutputs.Any(t => !ReferenceEquals(ServiceLocator.Get<IModelDataStore>().GetTest(t.Key)?.ExecutionOutput, t.Value)))
                        throw new UserException("RDI data changed during the request. Select the frame again.");
                    // A differing filter count means some requested filters were not applied; this
                    // is only checked when a top frame came back.
                    if(presentation.TopFrame != null && (presentation.DataPointFilters?.Length ?? 0) != expectedFilterCount)
                        throw new UserException("The requested data-point filters could not be applied to this recording.");
                    var frame = identifier.IsNull() ? presentation.TopFrame : findFrame(presentation, identifier);
                    if(!identifier.IsNull() && frame == null)
                        throw new UserException(presentation.Message ?? "The requested frame is unavailable or excluded by the data-point filters.");
                    // All retained state is replaced together, and only after every check above
                    // has passed.
                    _rdiPresentation = presentation;
                    _selectedRdiFrame = frame;
                    _rdiExecutionOutputs = requestOutputs;
                    _rdiFrameTests = requestTests.Select(t => t.TestName).ToArray();
                    _rdiIsAggregation = isAggregation;
                    _rdiSelectedTestCount = selectedTestCount;
                    _rdiAggregationTestCount = requestTests.Length;
                    _rdiValues = null;
                    result = selectedRdiResult();
                    });
                    return result;
                }
                finally { finishRdiRequest(request); }
            }
        }

        public McpRdiDataPointValues GetDataPointValues(string dataPointId, int startIndex = 0, int maxCount = 100, bool deduplicate = false, int timeoutMilliseconds = 60000, string search = null)
        {
            // An empty search is treated as no search, so it matches the same cache key as null.
            search = string.IsNullOrEmpty(search) ? null : search;
            McpTestSelectionState.ValidatePaging(startIndex, maxCount);
            if(timeoutMilliseconds < 1) throw new UserException("timeoutMilliseconds must be positive.");
            var identifier = McpRdiIdentifier.DecodeDataPoint(dataPointId);
            lock(_rdiOperationLock)
            using(var request = new McpRdiRequest())
            {
                McpRdiDataPointValues result = null;
                var requested = false;
                int generation = 0;
                Dictionary<TestName, object> searchOutputs = null;
                try
                {
                    McpCoreThread.Execute(() => {
                    var tests = selectedRdiTests();
                    // With no search the filter carries an empty value array; building it also
                    // confirms the selected frame exposes this data point.
                    var filter = contextualRdiFilter(identifier, search == null ? new object[0] : new object[] { search }, RdiDataPointFilterType.Contains);
                    // contextualRdiFilter has already ensured at least one value exists, so All
                    // returns true only when every value is a call marker, meaning no return value
                    // was recorded.
                    if(_selectedRdiFrame.DataValues.Where(v => v.DataPoint.DurableId == identifier).All(McpRdiFrameMapper.IsCallMarker))
                    {
                        result = new McpRdiDataPointValues { DataPointId = dataPointId, StartIndex = startIndex, Deduplicated = deduplicate, Values = new string[0], Message = "This method call has no recorded return value." };
                        return;
                    }
                    // Cache hit: paging, for example from 0–99 to 100–199, reuses the stored
                    // values without a new search.
                    if(_rdiValues != null && _rdiValuesDataPointId == dataPointId && _rdiValuesDeduplicated == deduplicate && _rdiValuesSearch == search)
                    {
                        result = dataPointValuePage(dataPointId, startIndex, maxCount);
                        return;
                    }
                    generation = _rdiGeneration;
                    _pendingRdiRequest = request;
                    _pendingRdiTests = new HashSet<TestName>(tests.Select(t => t.TestName));
                    // Every selected test is searched, not the maxTests subset used for frame
                    // aggregation.
                    searchOutputs = tests.ToDictionary(t => t.TestName, t => (object)t.ExecutionOutput);
                    requested = true;
                    EventRouter.Publish(new RdiDataPointSearchRequestedEvent(tests.Select(t => t.TestName).ToArray(), new[] { filter }, request.RequestId, deduplicate));
                    });
                    if(!requested) return result;
                    var response = (RdiDataPointSearchProvidedEvent)request.Wait(timeoutMilliseconds);
                    McpCoreThread.Execute(() => {
                    _selection.ValidateGraph();
                    // May invalidate and bump the generation, which makes the next check throw.
                    validateRdiSnapshot();
                    if(generation != _rdiGeneration || searchOutputs.Any(t => !ReferenceEquals(ServiceLocator.Get<IModelDataStore>().GetTest(t.Key)?.ExecutionOutput, t.Value)))
                        throw new UserException("RDI data changed during the request. Select the frame again.");
                    if(response.DataPoint != identifier) throw new UserException("RDI returned values for a different data point.");
                    if(response.Values == null) throw new UserException(response.WarningMessage ?? "No RDI values were returned.");
                    // A deduplicated response already holds plain values; otherwise each entry's
                    // Value is extracted.
                    var values = response.Values.IsDeduplicated ? response.Values.DeduplicatedValues : response.Values.Values.Select(v => v.Value).ToArray();
                    var formatted = values.Select(McpRdiFrameMapper.FormatValue);
                    // Distinct runs again on the formatted strings, removing any repeats among
                    // them.
                    if(deduplicate) formatted = formatted.Distinct(StringComparer.Ordinal);
                    // Only 10000 values are kept; for example, 12000 values store 10000 and set
                    // the limit flag. values.Length is counted before Distinct.
                    _rdiValues = formatted.Take(10000).ToArray();
                    _rdiValuesLimited = response.DataValueLimitReached || values.Length > 10000;
                    _rdiValuesMessage = response.WarningMessage;
                    if(_rdiValuesLimited)
                    {
                        // Appends the paging note, and Trim removes the leading newline when there
                        // was no warning message.
                        _rdiValuesMessage = (_rdiValuesMessage ?? string.Empty).Replace("Use the search option to access the rest", "Use the search parameter to narrow the matching values before the limit")
                            + "\nFurther paging cannot retrieve values beyond the 10000-value limit.";
                        _rdiValuesMessage = _rdiValuesMessage.Trim();
                    }
                    _rdiValuesDataPointId = dataPointId; _rdiValuesSearch = search; _rdiValuesDeduplicated = deduplicate;
                    // Records the current outputs of the searched tests in the snapshot, so later
                    // validation also covers them.
                    foreach(var name in _pendingRdiTests)
                        _rdiExecutionOutputs[name] = ServiceLocator.Get<IModelDataStore>().GetTest(name)?.ExecutionOutput;
                    result = dataPointValuePage(dataPointId, startIndex, maxCount);
                    });
                    return result;
                }
                finally { finishRdiRequest(request); }
            }
        }
        private void finishRdiRequest(McpRdiRequest request)
        {
            McpCoreThread.Execute(() => {
                // A newer request has replaced this one, so its state must not be cleared here.
                if(!ReferenceEquals(_pendingRdiRequest, request)) return;
                _pendingRdiRequest = null;
                _pendingRdiTests = null;
                // With no reply received (for example a timeout or an earlier throw), the pending
                // work is cancelled by request ID.
                if(!request.HasResponse) EventRouter.Publish(new RequestCancelledEvent(request.RequestId));
            });
        }
        private RdiDataPointFilter[] createRdiFilters(McpRdiDataPointFilter[] filters, bool newSourceLocation)
        {
            // With filters omitted, a new source location starts unfiltered; otherwise the
            // retained presentation's filters carry over.
            if(filters == null)
                return newSourceLocation || _rdiPresentation == null ? new RdiDataPointFilter[0] : _rdiPresentation.DataPointFilters ?? new RdiDataPointFilter[0];

            return filters.Select(filter =>
            {
                // A null value inside a filter is rejected; the message tells callers to match
                // null with the string (null) instead.
                if(filter == null || filter.Values == null || filter.Values.Length == 0 || filter.Values.Any(v => v == null) || !Enum.IsDefined(typeof(RdiDataPointFilterType), filter.MatchType))
                    throw new UserException("Each data-point filter needs a dataPointId, at least one non-null string value, and ExactMatch or Contains. Use (null) to match null.");
                return contextualRdiFilter(McpRdiIdentifier.DecodeDataPoint(filter.DataPointId), filter.Values.Cast<object>().ToArray(), filter.MatchType);
            }).ToArray();
        }

        private RdiDataPointFilter contextualRdiFilter(RdiDataPointDurableId identifier, object[] values, RdiDataPointFilterType matchType)
        {
            // Filters are tied to the selected frame's data points, its compiled line index and
            // the document of the selected line.
            if(_selectedRdiFrame == null || !_selectedRdiFrame.DataValues.Any(v => v.DataPoint.DurableId == identifier))
                throw new UserException("The data point is not exposed by the currently selected frame. Call SelectRDIFrame first.");
            RdiDataPointLocation location;
            if(!_rdiPresentation.MarkerLocationByDataPoint.TryGetValue(identifier, out location) || location.CompiledLineIndex < 0)
                throw new UserException("The data point cannot be located in the current source document.");
            return new RdiDataPointFilter(identifier, values, matchType, new RdiDataPointFilterContext(location.CompiledLineIndex, _rdiPresentation.SelectedLine.DocumentFilePath));
        }

        private static RdiScopeFrame findFrame(PresentableRdiScopeFrame presentation, RdiScopeFrameIdentifier identifier)
        {
            // Searches the frame tree from the top frame and returns the first frame whose FrameId
            // matches.
            return identifier.IsNull() ? null : McpRdiFrameMapper.EnumerateFrames(presentation.TopFrame).FirstOrDefault(f => f.FrameId == identifier);
        }

        private RdiScopeFrame selectRetainedIteration(RdiScopeFrame frame, int frameIndex)
        {
            // Siblings are frames under the same parent with the same scope durable ID; for
            // example, frameIndex 2 among four filtered loop iterations returns the third.
            if(frameIndex < 0) return frame;
            var parent = findFrame(_rdiPresentation, frame.ParentFrameId);
            if(parent == null) throw new UserException("Use frameIndex without scopeFrameId to select another method invocation.");
            var siblings = parent.SubFrames.Where(f => f.Scope.DurableId == frame.Scope.DurableId).ToArray();
            if(frameIndex >= siblings.Length) throw new UserException("frameIndex exceeds the number of filtered iterations in this loop group.");
            return siblings[frameIndex];
        }

        private bool matchesRetainedMethod(SelectedDocumentLine line, uint frameIndex, RdiDataPointFilter[] filters, ModelTest[] tests)
        {
            // Cheap checks run first; the test list must match in both order and content.
            if(_rdiPresentation?.TopFrame == null || _rdiPresentation.FilteredFlatScopeFrameIndex != frameIndex || _rdiPresentation.SelectedLine.DocumentFilePath != line.DocumentFilePath || _rdiFrameTests == null || !_rdiFrameTests.SequenceEqual(tests.Select(t => t.TestName)))
                return false;
            if(!(_rdiPresentation.DataPointFilters ?? new RdiDataPointFilter[0]).SequenceEqual(filters)) return false;
            int start, end;
            var id = _rdiPresentation.TopFrame.Scope.DurableId;
            // The line must fall within the top frame's scope, with both ends included.
            return _rdiPresentation.ScopeStartLineIndexesByScopeDurableId.TryGetValue(id, out start)
                && _rdiPresentation.ScopeEndLineIndexesByScopeDurableId.TryGetValue(id, out end)
                && line.LineIndex >= start && line.LineIndex <= end;
        }

        private McpRdiFrame selectedRdiResult()
        {
            // Adds a note when aggregation used fewer tests than were selected, for example "used
            // 30 of 50".
            var result = McpRdiFrameMapper.Map(_rdiPresentation, _selectedRdiFrame);
            result.SelectedTestCount = _rdiSelectedTestCount;
            result.AggregationTestCount = _rdiAggregationTestCount;
            if(_rdiAggregationTestCount < _rdiSelectedTestCount && _rdiIsAggregation)
                result.Message = (result.Message + "\nFrame aggregation used " + _rdiAggregationTestCount + " of " + _rdiSelectedTestCount + " selected tests. Set maxTests=0 to include all.").Trim();
            return result;
        }
        private McpRdiDataPointValues dataPointValuePage(string dataPointId, int startIndex, int maxCount)
        {
            // HasMore uses long so that startIndex near int.MaxValue cannot overflow; 250 values
            // with start 200 and max 100 give 50 values and HasMore false.
            var page = _rdiValues.Skip(startIndex).Take(maxCount).ToArray();
            return new McpRdiDataPointValues { DataPointId = dataPointId, Message = _rdiValuesMessage, TotalValueCount = _rdiValues.Length, StartIndex = startIndex, HasMore = (long)startIndex + page.Length < _rdiValues.Length, DataValueLimitReached = _rdiValuesLimited, Deduplicated = _rdiValuesDeduplicated, Values = page };
        }
        private static SelectedDocumentLine sourceLineForIdentifier(ModelTest test, RdiScopeFrameIdentifier identifier)
        {
            // Finds the recorded structure by the frame ID's component mapping ID, then checks the
            // transient scope ID against it.
            var structure = test.ExecutionOutput.RdiStructuresByComponent.Values.FirstOrDefault(s => s != null && s.ComponentMappingId == identifier.ComponentMappingId);
            if(structure == null || !structure.StartingScopes.IsValidTransientId(identifier.ScopeTransientId))
                throw new UserException("The frame ID does not exist in the selected test's recording.");
            var scope = structure.StartingScopes.GetElementByTransientId(identifier.ScopeTransientId);
            var line = ServiceLocator.Get<IModelDataStore>().CoverageDatabase.GetStartingSourceLineOfScope(scope.DurableId);
            if(line == null) throw new UserException("The frame's source location is unavailable.");
            // LineIndex is converted with +1 to the one-based number form that the
            // SelectedDocumentLine constructor receives from callers.
            return new SelectedDocumentLine(line.Value.Member.FilePath, line.Value.LineIndex + 1);
        }
    }
}
