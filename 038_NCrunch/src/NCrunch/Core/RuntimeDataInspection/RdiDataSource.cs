/*
 * Answers runtime data inspection queries for tests: scope tables, single scope frames, frame
 * counts and the values of data points. Each public Request method wraps its work in a delegate
 * and hands it to performRdiQuery, which registers the request, queues it on the
 * RdiQueryDispatcher and later passes a success, cancelled or error result to the caller's
 * handler. The constructor subscribes to RequestCancelledEvent so that an in-flight request can be
 * flagged as cancelled, and Dispose must be called to remove that subscription. Filtered frame
 * searches go through searchFrames, which keeps a single-entry cache shared by all queries and
 * guarded by its own lock.
 */
namespace nCrunch.Core.RuntimeDataInspection
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;
    using Common.Containers;
    using Common.EventPiping;
    using Common.IO;
    using Common.Logging;
    using Events;
    using Storage;
    using Compiler.RuntimeDataInspection;

    public class RdiDataSource : IDisposable
    {
        /// <summary>
        /// Requests that are queued or running. The list is also the lock object for itself, taken
        /// both by requestCancelled and by the add and remove steps in performRdiQuery.
        /// </summary>
        private readonly List<RdiDataRequest> _activeRequestsInProgress = new List<RdiDataRequest>();
        /// <summary>
        /// Guards only the four cached search fields below. It is separate from the request-list
        /// lock, so cancellation handling never waits on a cache update.
        /// </summary>
        private readonly object _lockHandle = new object();

        /// <summary>
        /// Returned as a message, not as an error result, whenever a request arrives with a null
        /// structures map.
        /// </summary>
        private const string _unavailableRdiStructuresError = "Metadata for this test was unavailable because the test has just been re-run.  Please retry the data request";
        /// <summary>
        /// Maps a request's RdiStorageId to a directory. A null path means there is no log to read.
        /// </summary>
        private readonly IRdiSplitSnapshot _rdiSnapshot;

        // Cached search results
        private RdiDataPointExpandedFilter[] _lastSearchFilters;
        /// <summary>
        /// A one-entry cache of the most recent searchFrames call. A hit needs the same storage
        /// directory, filters that IsIdenticalTo reports as identical, and the same component
        /// mapping id. Any other search replaces the entry.
        /// </summary>
        private RdiFrameSearchResult _lastSearchResult;
        private DirectoryPath _lastSearchStorageDir;
        private int _lastSearchComponentMappingId;

        /// <summary>
        /// Subscribing here ties this instance to the event router until Dispose runs.
        /// </summary>
        public RdiDataSource(IRdiSplitSnapshot rdiSnapshot)
        {
            _rdiSnapshot = rdiSnapshot;
            EventRouter.SubscribeTo<RequestCancelledEvent>(requestCancelled);
        }

        public void Dispose()
        {
            EventRouter.UnsubscribeFrom<RequestCancelledEvent>(requestCancelled);
        }

        /// <summary>
        /// Only sets the flag on the in-flight request whose id matches. An id that has already
        /// completed, or was never registered here, is silently ignored.
        /// </summary>
        private void requestCancelled(RequestCancelledEvent e)
        {
            lock (_activeRequestsInProgress)
            {
                var matched = _activeRequestsInProgress.FirstOrDefault(r => r.RequestId == e.RequestId);

                if (matched != null)
                    matched.IsCancelled = true;
            }
        }

        /// <summary>
        /// The request is added to the active list before it is queued, so a cancellation that
        /// arrives while it still waits in the dispatcher queue can find it. Inside the queued
        /// delegate, exceptions become result objects. RequestCancelledException gives a cancelled
        /// result. RdiNoDataAvailableException gives an error result logged at informational level.
        /// Any other exception gives an error result and is also passed to the IErrorHandler if one
        /// is registered. The handler is called once per query, after the request has left the
        /// active list.
        /// </summary>
        private void performRdiQuery<TQueryType>(Func<TQueryType> query, Action<RdiQueryResult<TQueryType>> responseHandler, Guid requestId)
        {
            var dataRequest = new RdiDataRequest(requestId);

            lock (_activeRequestsInProgress)
            {
                _activeRequestsInProgress.Add(dataRequest);
            }

            ServiceLocator.Get<RdiQueryDispatcher>().QueueQuery(delegate
            {
                Logger.LogLine(LogVerbosity.Debug, $"Performing RDI data request: {requestId}");

                RdiQueryResult<TQueryType> results;
                try
                {
                    // The query body runs inside TryExecuteRequest. The static
                    // RdiDataRequest.CheckForCancellation calls in the query bodies rely on
                    // running within this call.
                    results = new RdiQueryResult<TQueryType>(dataRequest.TryExecuteRequest(query));
                }
                catch (RequestCancelledException)
                {
                    Logger.LogLine(LogVerbosity.Debug, $"RDI data request {requestId} was cancelled");
                    results = RdiQueryResult<TQueryType>.CreateCancelledResult();
                }
                catch (RdiNoDataAvailableException e)
                {
                    Logger.LogLine(LogVerbosity.Informational, $"RDI data request {requestId} returned no data: {e.Message}");
                    results = RdiQueryResult<TQueryType>.CreateErrorResult(e.Message);
                }
                catch (Exception e)
                {
                    Logger.LogLine(LogVerbosity.Informational, $"RDI data request {requestId} returned error: {e.Message}");
                    // TryGet with the null-conditional operator means an error is still turned
                    // into a result when no error handler is registered.
                    ServiceLocator.TryGet<IErrorHandler>()?.LogException(e, ErrorCategory.UnrecoverableError);

                    results = RdiQueryResult<TQueryType>.CreateErrorResult(e.Message);
                }

                // Removal happens on every outcome. Once it is done, a later cancel event for this
                // id no longer matches anything.
                lock (_activeRequestsInProgress)
                {
                    _activeRequestsInProgress.Remove(dataRequest);
                }

                Logger.LogLine(LogVerbosity.Debug, $"RDI data request completed: {requestId}");

                responseHandler(results);
            });
        }

        /// <summary>
        /// Reads the raw scope table bytes for each requested component mapping id. Components
        /// whose file reader returns null are left out of the dictionary, and a repeated id simply
        /// overwrites the same key. A missing storage path throws RdiNoDataAvailableException,
        /// which performRdiQuery turns into an error result.
        /// </summary>
        public void RequestScopeTables(RdiReadScopeTablesRequest request, Action<RdiQueryResult<RdiReadScopeTablesResponse>> responseHandler)
        {
            performRdiQuery(delegate
                                {
                                    Logger.LogLine(LogVerbosity.Debug, "Loading scope tables");

                                    var testStoragePath = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                                    var entries = new Dictionary<int, byte[]>();

                                    if (testStoragePath == null)
                                        throw new RdiNoDataAvailableException();

                                    foreach (var componentId in request.ComponentMappingIds)
                                    {
                                        // Checking between components lets a long list of
                                        // components stop early once the request is flagged.
                                        RdiDataRequest.CheckForCancellation();

                                        var content = RdiScopeTableFileReader.ReadScopeTableFileContent(testStoragePath, componentId);

                                        if (content != null)
                                            entries[componentId] = content;
                                    }

                                    return new RdiReadScopeTablesResponse(entries);
                                }, responseHandler, request.RequestId);
        }



        /// <summary>
        /// A null structures map returns the fixed retry message at once. A missing storage path
        /// becomes an error result. Otherwise any filters send the request down the filtered path,
        /// and no filters send it down the unfiltered path.
        /// </summary>
        public void RequestScopeFrame(RdiReadScopeFrameRequest request, Action<RdiQueryResult<ResolvedScopeFrame>> responseHandler)
        {
            performRdiQuery(delegate
                                {
                                    Logger.LogLine(LogVerbosity.Debug, "Loading scope frame for test: " + request.ContextualTest);

                                    // When the engine recommences RDI operations, there is a short period where component structures are unavailable
                                    // because the RDI has only just started.  If this occurs, we can return a quick failure message directly instead
                                    // of trying to work out the (lack of) available scopes.
                                    if (request.RdiStructuresByComponentMappingId == null)
                                        return new ResolvedScopeFrame(_unavailableRdiStructuresError);

                                    var testStoragePath = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                                    if (testStoragePath == null)
                                        throw new RdiNoDataAvailableException();

                                    return request.Filters.Length != 0 ? resolveFilteredFrame(request, testStoragePath) : resolveUnfilteredFrame(request, testStoragePath);
                                }, responseHandler, request.RequestId);
        }

        /// <summary>
        /// More than one requested scope means the scopes' outer frames are treated as one flat
        /// sequence. Exactly one scope is read directly, because resolveFrameDirectly calls Single.
        /// NoFiltersApplied is set on every unfiltered result, including the fallback taken from
        /// resolveFilteredFrame.
        /// </summary>
        private ResolvedScopeFrame resolveUnfilteredFrame(RdiReadScopeFrameRequest request,
                                                          DirectoryPath storagePath)
        {
            var frame = request.RequestedScopes.Length > 1 ? resolveFlattenedFrame(request, storagePath) : resolveFrameDirectly(request, storagePath);
            frame.NoFiltersApplied = true;
            return frame;
        }

        /// <summary>
        /// The cache is checked and later updated under _lockHandle, but the search itself runs
        /// outside the lock. Two concurrent identical searches may therefore both run, and the one
        /// that finishes last fills the cache. A hit returns the same RdiFrameSearchResult instance
        /// that earlier callers received. A fresh reader is taken from the ServiceLocator and
        /// initialised for each miss.
        /// </summary>
        private RdiFrameSearchResult searchFrames(DirectoryPath logStorageDir, RdiDataPointExpandedFilter[] filters, RdiComponentStructure componentStructure, Dictionary<int, RdiComponentStructure> structuresByComponentMappingId)
        {
            lock (_lockHandle)
            {
                if (logStorageDir == _lastSearchStorageDir && filters.IsIdenticalTo(_lastSearchFilters) && componentStructure.ComponentMappingId == _lastSearchComponentMappingId)
                    return _lastSearchResult;
            }

            var logReader = ServiceLocator.Get<IRdiLogFileReader>();
            logReader.Initialise(logStorageDir, componentStructure, structuresByComponentMappingId);
            var searchResult = logReader.SearchScopeFrames(filters);

            lock (_lockHandle)
            {
                _lastSearchResult = searchResult;
                _lastSearchFilters = filters;
                _lastSearchStorageDir = logStorageDir;
                _lastSearchComponentMappingId = componentStructure.ComponentMappingId;
            }

            return searchResult;
        }

        /// <summary>
        /// Builds one list of matching frames across all requested scopes. Filtered indices count
        /// up across scopes. Each frame's unfiltered index is shifted by the outer frame counts of
        /// the earlier scopes only, because a scope's count is added to the offset after its own
        /// frames are listed. For example, if scope A has 5 outer frames and matches at 1 and 3,
        /// and scope B matches at 0 and 2, the entries are filtered 0 to 3 with unfiltered 1, 3, 5
        /// and 7.
        /// </summary>
        private ResolvedScopeFrame resolveFilteredFrame(RdiReadScopeFrameRequest request, DirectoryPath logStorageDir)
        {
            uint unfilteredIndexOffset = 0;
            uint filteredIndexOffset = 0;
            RdiScope starterScope = default(RdiScope);
            // 1000 is only the initial capacity, not a limit.
            var filteredFrames = new List<RdiFilteredFrame>(1000);

            foreach (var scope in request.RequestedScopes)
            {
                var componentStructure = request.GetStructureByComponentUniqueName(scope.ComponentUniqueName);

                var searchResult = searchFrames(logStorageDir, request.Filters, componentStructure, request.RdiStructuresByComponentMappingId);

                foreach (var frame in searchResult.Frames)
                {
                    filteredFrames.Add(new RdiFilteredFrame(scope, frame, frame.UnfilteredScopeFrameIndex + unfilteredIndexOffset, filteredIndexOffset));
                    filteredIndexOffset++;
                }

                var scopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(scope.StartingScopeId);

                // A scope whose durable id has no transient id adds nothing to the offset, and it
                // does not update starterScope. starterScope ends as the starting scope of the
                // last resolvable scope and is used only in the warning frame.
                if (scopeTransientId > 0)
                {
                    starterScope = componentStructure.StartingScopes.GetElementByTransientId(scopeTransientId);

                    var reader = ServiceLocator.Get<IRdiLogFileReader>();
                    reader.Initialise(logStorageDir, componentStructure, request.RdiStructuresByComponentMappingId);

                    var unfilteredFrameCount = reader.ReadOuterScopeFrameCount(scopeTransientId);
                    unfilteredIndexOffset += unfilteredFrameCount;
                }
            }

            RdiFilteredFrame requestedFrame = null;
            // A filtered index is a position in the combined list and is bounds-checked first. A
            // flat unfiltered index is matched against each entry's shifted unfiltered index, so a
            // frame that the filters excluded is not found. Any other kind leaves requestedFrame
            // null.
            switch (request.ScopeFrameIndex.Kind)
            {
                case RdiRequestedScopeFrameIndexKind.IsFilteredIndex:
                    if (request.ScopeFrameIndex.Index < filteredFrames.Count)
                        requestedFrame = filteredFrames[(int)request.ScopeFrameIndex.Index];
                    break;
                case RdiRequestedScopeFrameIndexKind.IsFlatAndUnfiltered:
                    requestedFrame = filteredFrames.FirstOrDefault(f => f.UnfilteredFrameIndex == request.ScopeFrameIndex.Index);
                    break;
            }

            // If the frame is not found, AllowFilterReset drops the filters and returns the
            // unfiltered result instead. Otherwise a warning frame is returned that reports the
            // requested index as both indices, the first scope's member, and the filtered total.
            if (requestedFrame == null)
            {
                if (request.AllowFilterReset)
                    return resolveUnfilteredFrame(request, logStorageDir);

                return new ResolvedScopeFrame(new RdiScopeFrame { WarningMessage = "Requested frame does not exist in the log for the selected test.  No data is available", Scope = starterScope }, request.RequestedScopes.First().Member, request.ScopeFrameIndex.Index, request.ScopeFrameIndex.Index, (uint)filteredFrames.Count);
            }

            return new ResolvedScopeFrame(requestedFrame.Frame, requestedFrame.Scope.Member, requestedFrame.FilteredFrameIndex, requestedFrame.UnfilteredFrameIndex, (uint)filteredFrames.Count);
        }

        /// <summary>
        /// Reads from exactly one scope. An unknown scope, a zero outer count or a zero scope frame
        /// count each return a plain message. An index at or past the scope frame count gets a
        /// warning frame; for example, index 4 with 4 scope frames fails. The result reports the
        /// frame's own FilteredScopeFrameIndex for both indices and the outer count as the total.
        /// </summary>
        private ResolvedScopeFrame resolveFrameDirectly(RdiReadScopeFrameRequest request, DirectoryPath logStorageDir)
        {
            var scope = request.RequestedScopes.Single();

            var componentStructure = request.GetStructureByComponentUniqueName(scope.ComponentUniqueName);
            var reader = ServiceLocator.Get<IRdiLogFileReader>();
            reader.Initialise(logStorageDir, componentStructure, request.RdiStructuresByComponentMappingId);

            var scopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(scope.StartingScopeId);

            if (scopeTransientId == 0)
                return new ResolvedScopeFrame("The requested scope was not found in the log");

            var unfilteredFrameCount = reader.ReadOuterScopeFrameCount(scopeTransientId);

            if (unfilteredFrameCount == 0)
                return new ResolvedScopeFrame("The requested frame was not found in the log");

            var filteredFrameCount = reader.ReadScopeFrameCount(scopeTransientId);

            if (filteredFrameCount == 0)
                return new ResolvedScopeFrame("The requested frame was not found in the log");

            var frameIndex = request.ScopeFrameIndex.Index;

            if (frameIndex >= filteredFrameCount)
                return new ResolvedScopeFrame(new RdiScopeFrame { WarningMessage = "Frame " + frameIndex + " does not exist in the log for the selected test.  No data is available", Scope = componentStructure.StartingScopes.GetElementByTransientId(scopeTransientId)}, scope.Member, frameIndex, frameIndex, unfilteredFrameCount);

            var frame = reader.ReadScopeFrame(scopeTransientId, frameIndex);

            return new ResolvedScopeFrame(frame, scope.Member, frame.FilteredScopeFrameIndex, frame.FilteredScopeFrameIndex, unfilteredFrameCount);
        }

        /// <summary>
        /// Treats the requested scopes' outer frames as one concatenated sequence. It walks the
        /// scopes in order, subtracting each scope's count from the requested index until the
        /// remainder falls inside a scope, then reads the frame at that remainder. For example,
        /// with counts 3, 4 and 2 and index 5: 5 ≥ 3 leaves 2, and 2 &lt; 4 reads frame 2 of the
        /// second scope. The total is 9.
        /// </summary>
        private ResolvedScopeFrame resolveFlattenedFrame(RdiReadScopeFrameRequest request, DirectoryPath logStorageDir)
        {
            uint outerFramesRemaining = request.ScopeFrameIndex.Index;
            uint outerFrameCount = 0;

            var outerFrameCounts = new Dictionary<RdiScopeDurableId, uint>();

            // See if requested frame exists in one if the nested scopes
            RdiScopeFrame requestedFrame = null;
            RdiRequestedScope gottenScope = null;

            foreach (var scope in request.RequestedScopes)
            {
                RdiDataRequest.CheckForCancellation();

                var componentStructure = request.GetStructureByComponentUniqueName(scope.ComponentUniqueName);

                // Scopes with no component structure, or with a durable id that has no transient
                // id, count as zero frames and are passed over.
                if (componentStructure == null)
                {
                    outerFrameCounts[scope.StartingScopeId] = 0;
                }
                else
                {
                    var scopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(scope.StartingScopeId);

                    if (scopeTransientId == 0)
                    {
                        outerFrameCounts[scope.StartingScopeId] = 0;
                    }
                    else
                    {
                        var reader = ServiceLocator.Get<IRdiLogFileReader>();
                        reader.Initialise(logStorageDir, componentStructure, request.RdiStructuresByComponentMappingId);

                        var thisOuterFrameCount = reader.ReadOuterScopeFrameCount(scopeTransientId);
                        outerFrameCounts[scope.StartingScopeId] = thisOuterFrameCount;
                        outerFrameCount += thisOuterFrameCount;

                        // Once the frame has been read, the loop keeps going only to add up the
                        // remaining scopes into the total.
                        if (requestedFrame != null)
                            continue;

                        if (outerFramesRemaining >= thisOuterFrameCount)
                        {
                            outerFramesRemaining -= thisOuterFrameCount;
                            continue;
                        }

                        requestedFrame = reader.ReadScopeFrame(scopeTransientId, outerFramesRemaining);
                        gottenScope = scope;
                    }
                }
            }

            // A non-zero total with no frame found means the index was past the end. The warning
            // frame uses the first requested scope's starting scope and member.
            if (requestedFrame == null && outerFrameCount > 0)
            {
                var warningFrame = new RdiScopeFrame { WarningMessage = "Frame " + request.ScopeFrameIndex.Index + " does not exist in the log for the selected test.  No data is available" };
                var firstScope = request.RequestedScopes.First();
                var componentStructure = request.GetStructureByComponentUniqueName(firstScope.ComponentUniqueName);
                warningFrame.Scope = componentStructure.StartingScopes.GetElementByTransientId(componentStructure.GetScopeTransientIdFromDurableId(firstScope.StartingScopeId));

                return new ResolvedScopeFrame(warningFrame, firstScope.Member, request.ScopeFrameIndex.Index, request.ScopeFrameIndex.Index, outerFrameCount);
            }

            // A zero total means no requested scope had any frames.
            if (requestedFrame == null)
                return new ResolvedScopeFrame("The requested frame was not found in the log");

            // Both reported indices equal the requested flat index, not the remainder used within
            // the scope.
            return new ResolvedScopeFrame(requestedFrame, gottenScope.Member, request.ScopeFrameIndex.Index, request.ScopeFrameIndex.Index, outerFrameCount);
        }

        /// <summary>
        /// Sums frame counts over the requested scopes. Scopes are skipped when they have no
        /// structure, a non-positive transient id or no storage path, so missing storage gives zero
        /// counts here rather than an error. Without filters, both totals receive
        /// ReadScopeFrameCount. With filters, the outer total receives the number of matching
        /// frames from the cached search, while the inner total still receives the unfiltered
        /// ReadScopeFrameCount. For example, scopes with 6 and 4 frames that match 2 and 1 give (3,
        /// 10).
        /// </summary>
        public void RequestScopeFrameCount(RdiReadScopeFrameCountRequest request, Action<RdiQueryResult<RdiResolvedScopeFrameCount>> responseHandler)
        {
            performRdiQuery(delegate
                                {
                                    Logger.LogLine(LogVerbosity.Debug, "Loading scope frame count for test: " + request.ContextualTest);

                                    uint outerFrameCount = 0;
                                    uint innerFrameCount = 0;

                                    // When the engine recommences RDI operations, there is a short period where component structures are unavailable
                                    // because the RDI has only just started.  If this occurs, we can return a quick failure message directly instead
                                    // of trying to work out the (lack of) available scopes.
                                    if (request.RdiStructuresByComponentMappingId == null)
                                        return new RdiResolvedScopeFrameCount(_unavailableRdiStructuresError);

                                    foreach (var scope in request.RequestedScopes)
                                    {
                                        RdiDataRequest.CheckForCancellation();

                                        var componentStructure = request.GetStructureByComponentUniqueName(scope.ComponentUniqueName);

                                        if (componentStructure == null)
                                            continue;

                                        var scopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(scope.StartingScopeId);

                                        if (scopeTransientId <= 0)
                                            continue;

                                        // The storage path depends only on the request, yet it is
                                        // looked up once per scope that gets this far.
                                        var storagePath = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                                        if (storagePath == null)
                                            continue;

                                        if (request.Filters.Length == 0)
                                        {
                                            var unfilteredFrameCounter = ServiceLocator.Get<IRdiLogFileReader>();
                                            unfilteredFrameCounter.Initialise(storagePath, componentStructure, request.RdiStructuresByComponentMappingId);

                                            var frameCount = unfilteredFrameCounter.ReadScopeFrameCount(scopeTransientId);

                                            outerFrameCount += frameCount;
                                            innerFrameCount += frameCount;
                                            continue;
                                        }

                                        var searchResult = searchFrames(storagePath, request.Filters, componentStructure, request.RdiStructuresByComponentMappingId);

                                        outerFrameCount += (uint)searchResult.Frames.Count;

                                        var reader = ServiceLocator.Get<IRdiLogFileReader>();
                                        reader.Initialise(storagePath, componentStructure, request.RdiStructuresByComponentMappingId);

                                        innerFrameCount += reader.ReadScopeFrameCount(scopeTransientId);
                                    }

                                    return new RdiResolvedScopeFrameCount(outerFrameCount, innerFrameCount);
                                }, responseHandler, request.RequestId);
        }

        /// <summary>
        /// The component mapping ids and data point ids come from the first filter only, but the
        /// whole filter array is passed to each search. Each pair with a known structure and a
        /// non-zero data point transient id is searched, and the values whose transient id matches
        /// are collected from every found frame. UnsearchableFrameCount is added once for each such
        /// pair.
        /// </summary>
        public void RequestDataPointValues(RdiReadDataValuesRequest request, Action<RdiQueryResult<RdiReadDataValuesResponse>> responseHandler)
        {
            performRdiQuery(delegate
                                {
                                    Logger.LogLine(LogVerbosity.Debug, "Loading data point values for test: " + request.ContextualTest);

                                    // 20000 is only the initial capacity. The cap on returned
                                    // values is applied later by LimitValues.
                                    var values = new List<RdiDataPointValue>(20000);
                                    var foundDataPoint = false;
                                    var unsearchableFrameCount = 0;

                                    var componentsStorageDir = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                                    if (componentsStorageDir == null)
                                        return new RdiReadDataValuesResponse("The log for this test was not found.  Please re-run the test");

                                    // When the engine recommences RDI operations, there is a short period where component structures are unavailable
                                    // because the RDI has only just started.  If this occurs, we can return a quick failure message directly instead
                                    // of trying to work out the (lack of) available scopes.
                                    if (request.RdiStructuresByComponentMappingId == null)
                                    {
                                        return new RdiReadDataValuesResponse(_unavailableRdiStructuresError);
                                    }

                                    var filter = request.Filters[0];

                                    // Component ids form the outer loop, so a component with
                                    // several data points reuses the cached search after its first
                                    // pair.
                                    foreach (var componentMappingId in filter.ComponentMappingIds)
                                        foreach (var dataPointDurableId in filter.DataPoints)
                                        {
                                            var componentStructure = request.RdiStructuresByComponentMappingId.TryGet(componentMappingId);

                                            if (componentStructure == null)
                                                continue;

                                            var dataPointTransientId = componentStructure.GetDataPointTransientIdFromDurableId(dataPointDurableId);

                                            if (dataPointTransientId == 0)
                                                continue;

                                            foundDataPoint = true;

                                            var frames = searchFrames(componentsStorageDir, request.Filters, componentStructure, request.RdiStructuresByComponentMappingId);
                                            unsearchableFrameCount += frames.UnsearchableFrameCount;

                                            foreach (var frame in frames.Frames)
                                            {
                                                values.AddRange(frame.GetAllDataValues(false).Where(v => v.DataPoint.TransientId == dataPointTransientId));
                                            }
                                        }

                                    // This message is returned only when no pair resolved at all.
                                    // Pairs that resolve but match no values still count as found.
                                    if (!foundDataPoint)
                                        return new RdiReadDataValuesResponse("The requested data point was not found in the log");

                                    RdiDataValueSet valueSet;

                                    // Values are ordered by log position before either form is
                                    // built. The deduplicated form replaces null with the string
                                    // "(null)" so that nulls compare and display as one entry; for
                                    // example, "a" at 1, null at 2 and "a" at 3 become "a" and
                                    // "(null)". The other form keeps each value together with its
                                    // position.
                                    if (request.DeduplicateValues)
                                    {
                                        valueSet = new RdiDataValueSet(values.OrderBy(v => v.LogPosition).Select(v => v.Value == null ? "(null)" : v.Value).Distinct().ToArray());
                                    }
                                    else
                                    {
                                        valueSet = new RdiDataValueSet(values.OrderBy(d => d.LogPosition).Select(v => new RdiDataValueDetails(v.Value, v.LogPosition)).ToArray());
                                    }

                                    // Apply limit
                                    var originalCount = valueSet.Count;
                                    // The count is taken before truncation, so the response can
                                    // report how many values existed beyond the limit.
                                    valueSet.LimitValues(request.DataValueLimit);

                                    Logger.LogLine(LogVerbosity.Debug, valueSet.Count + " RDI data values were loaded for test: " + request.ContextualTest);

                                    return new RdiReadDataValuesResponse(valueSet, originalCount, unsearchableFrameCount);

                                }, responseHandler, request.RequestId);
        }

    }
}
