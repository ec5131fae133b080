/*
 * Answers runtime data inspection queries against a test's stored log: scope tables, single scope
 * frames, frame counts and data point values. Each public Request method passes its work as a
 * lambda to performRdiQuery. That method registers an RdiDataRequest so it can be cancelled,
 * queues the work on the RdiQueryDispatcher, turns exceptions into cancelled or error results, and
 * passes the result to the caller's handler. A routed RequestCancelledEvent flags the matching
 * in-progress request, and query bodies call RdiDataRequest.CheckForCancellation between steps.
 * Frame searches are memoised for the last storage directory, filter set and component mapping id,
 * and the frame, count and value queries all share that memo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Events;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiDataSource : IDisposable
    {
        /// <summary>
        /// Returned as the message of a normal result, not thrown, whenever a request arrives
        /// without its structures-by-component-mapping-id dictionary.
        /// </summary>
        private const string _unavailableRdiStructuresError = "Metadata for this test was unavailable because the test has just been re-run.  Please retry the data request";

        private readonly IRdiSplitSnapshot _rdiSnapshot;

        /// <summary>
        /// Holds every request between its registration in performRdiQuery and the end of its
        /// queued work, so requestCancelled can find it by id; the list is also its own lock
        /// object.
        /// </summary>
        private readonly List<RdiDataRequest> _activeRequestsInProgress = new List<RdiDataRequest>();

        /// <summary>
        /// These four fields form a single-entry memo of the last searchFrames call, read and
        /// written only under _lockHandle.
        /// </summary>
        private RdiDataPointExpandedFilter[] _lastSearchFilters;
        private RdiFrameSearchResult _lastSearchResult;
        private DirectoryPath _lastSearchStorageDir;
        private int _lastSearchComponentMappingId;
        private readonly object _lockHandle = new object();

        /// <summary>
        /// The subscription made here is matched by the unsubscribe in Dispose.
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
        /// Only sets a flag on the first active request with the same id; the running query notices
        /// it at its next cancellation check. Ids of requests that have finished or were never
        /// registered are ignored.
        /// </summary>
        private void requestCancelled(RequestCancelledEvent e)
        {
            lock (_activeRequestsInProgress)
            {
                var inProgressRequest = _activeRequestsInProgress.FirstOrDefault(r => r.RequestId == e.RequestId);
                if (inProgressRequest != null)
                {
                    inProgressRequest.IsCancelled = true;
                }
            }
        }

        /// <summary>
        /// The request is added to the active list before the work is queued, so a cancellation
        /// that arrives while the work is still waiting in the dispatcher still finds it. Inside
        /// the queued work, RequestCancelledException becomes a cancelled result.
        /// RdiNoDataAvailableException becomes an error result carrying its message. Any other
        /// exception also becomes an error result, and is reported to an IErrorHandler as
        /// AssertFailure if one is registered.
        /// </summary>
        private void performRdiQuery<TQueryType>(Func<TQueryType> query, Action<RdiQueryResult<TQueryType>> responseHandler, Guid requestId)
        {
            var dataRequest = new RdiDataRequest(requestId);

            lock (_activeRequestsInProgress)
            {
                _activeRequestsInProgress.Add(dataRequest);
            }

            ServiceLocator.Get<RdiQueryDispatcher>().QueueQuery(() =>
            {
                Logger.LogLine(LogVerbosity.Debug, "Performing RDI data request: " + requestId);

                RdiQueryResult<TQueryType> result;

                try
                {
                    result = new RdiQueryResult<TQueryType>(dataRequest.TryExecuteRequest(query));
                }
                catch (RequestCancelledException)
                {
                    Logger.LogLine(LogVerbosity.Debug, "RDI data request " + requestId + " was cancelled");
                    result = RdiQueryResult<TQueryType>.CreateCancelledResult();
                }
                catch (RdiNoDataAvailableException notAvailableException)
                {
                    Logger.LogLine(LogVerbosity.Verbose, "RDI data request " + requestId + " returned no data: " + notAvailableException.Message);
                    result = RdiQueryResult<TQueryType>.CreateErrorResult(notAvailableException.Message);
                }
                catch (Exception ex)
                {
                    Logger.LogLine(LogVerbosity.Verbose, "RDI data request " + requestId + " returned error: " + ex.Message);
                    ServiceLocator.TryGet<IErrorHandler>()?.LogException(ex, ErrorCategory.AssertFailure);
                    result = RdiQueryResult<TQueryType>.CreateErrorResult(ex.Message);
                }

                // Every exception from the query is caught above, so removal always happens, and
                // it happens before the handler runs.
                lock (_activeRequestsInProgress)
                {
                    _activeRequestsInProgress.Remove(dataRequest);
                }

                Logger.LogLine(LogVerbosity.Debug, "RDI data request completed: " + requestId);

                responseHandler(result);
            });
        }

        /// <summary>
        /// Builds a dictionary from component mapping id to raw scope table bytes. Ids whose file
        /// content reads as null are left out, so a missing key means no content, not an error. An
        /// unknown storage id throws RdiNoDataAvailableException, which performRdiQuery turns into
        /// an error result.
        /// </summary>
        public void RequestScopeTables(RdiReadScopeTablesRequest request, Action<RdiQueryResult<RdiReadScopeTablesResponse>> responseHandler)
        {
            performRdiQuery(() =>
            {
                Logger.LogLine(LogVerbosity.Debug, "Loading scope tables");

                var storagePath = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                var scopeTables = new Dictionary<int, byte[]>{ };

                if (storagePath == null)
                    throw new RdiNoDataAvailableException();

                foreach (var componentMappingId in request.ComponentMappingIds)
                {
                    // Checked once per mapping id, so a long id list can be abandoned part way
                    // through.
                    RdiDataRequest.CheckForCancellation();

                    var scopeTableContent = RdiScopeTableFileReader.ReadScopeTableFileContent(storagePath, componentMappingId);

                    if (scopeTableContent != null)
                        scopeTables[componentMappingId] = scopeTableContent;
                }

                return new RdiReadScopeTablesResponse(scopeTables) ;
            }, responseHandler, request.RequestId);
        }

        /// <summary>
        /// A missing structures dictionary gives a result carrying a message rather than an error.
        /// Any non-empty filter list sends the request down the filtered path. Otherwise the
        /// unfiltered path is chosen by how many scopes were requested.
        /// </summary>
        public void RequestScopeFrame(RdiReadScopeFrameRequest request, Action<RdiQueryResult<ResolvedScopeFrame>> responseHandler)
        {
            performRdiQuery(() =>
            {
                Logger.LogLine(LogVerbosity.Debug, "Loading scope frame for test: " + request.ContextualTest);

                if (request.RdiStructuresByComponentMappingId == null)
                    return new ResolvedScopeFrame(_unavailableRdiStructuresError);

                var storagePath = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                if (storagePath == null)
                    throw new RdiNoDataAvailableException();
                
                if (request.Filters.Length > 0)
                    return resolveFilteredFrame(request, storagePath);
                
                return resolveUnfilteredFrame(request, storagePath);
            }, responseHandler, request.RequestId);
        }

        /// <summary>
        /// Several requested scopes are walked as one flat sequence by resolveFlattenedFrame; a
        /// single scope is read directly. With no scopes, Single() in resolveFrameDirectly throws,
        /// and that surfaces as an error result.
        /// </summary>
        private ResolvedScopeFrame resolveUnfilteredFrame(RdiReadScopeFrameRequest request, DirectoryPath storagePath)
        {
            ResolvedScopeFrame frame;

            if (request.RequestedScopes.Length > 1)
                frame = resolveFlattenedFrame(request, storagePath);
            else
                frame = resolveFrameDirectly(request, storagePath);

            // Set here so it also applies when resolveFilteredFrame falls back to this method
            // after a filter reset.
            frame.NoFiltersApplied = true;

            return frame;
        }

        /// <summary>
        /// Returns the memoised result when the storage directory, the filters (by IsIdenticalTo)
        /// and the component mapping id all match the previous call, handing back the same
        /// RdiFrameSearchResult instance. The lock covers only the check and the store, not the
        /// search. Two concurrent misses can therefore both search, and the later one's store wins.
        /// </summary>
        private RdiFrameSearchResult searchFrames(DirectoryPath logStorageDir, RdiDataPointExpandedFilter[] filters, RdiComponentStructure componentStructure, Dictionary<int, RdiComponentStructure> structuresByComponentMappingId)
        {
            RdiFrameSearchResult result;

            lock (_lockHandle)
            {
                if (logStorageDir == _lastSearchStorageDir && filters.IsIdenticalTo(_lastSearchFilters) && componentStructure.ComponentMappingId == _lastSearchComponentMappingId)
                    return _lastSearchResult; 
            }

            // A reader is taken from the service locator and initialised for this directory and
            // component on every miss.
            var reader = ServiceLocator.Get<IRdiLogFileReader>();
            reader.Initialise(logStorageDir, componentStructure, structuresByComponentMappingId);

            result = reader.SearchScopeFrames(filters);

            lock (_lockHandle)
            {
                _lastSearchResult = result;
                _lastSearchFilters = filters;
                _lastSearchStorageDir = logStorageDir;
                _lastSearchComponentMappingId = componentStructure.ComponentMappingId;
            }

            return result;
        }

        /// <summary>
        /// Gathers the matching frames of every requested scope into one flat list, in request
        /// order. The filtered index is a running counter across all scopes. The unfiltered index
        /// is the frame's own UnfilteredScopeFrameIndex plus outerScopeTransientId, which sums the
        /// outer frame counts of the earlier scopes. Example: scope A has 5 outer frames and
        /// matches at 1 and 3, giving (unfiltered 1, filtered 0) and (3, 1); scope B matches at 0
        /// and 2, giving (5, 2) and (7, 3).
        /// </summary>
        private ResolvedScopeFrame resolveFilteredFrame(RdiReadScopeFrameRequest request, DirectoryPath logStorageDir)
        {
            uint outerScopeTransientId = 0;
            uint filteredFrameIndex = 0;

            var startingScope = new RdiScope();
            var filteredFrames = new List<RdiFilteredFrame>(1000);

            foreach (var requestedScope in request.RequestedScopes)
            {
                var componentStructure = request.GetStructureByComponentUniqueName(requestedScope.ComponentUniqueName);

                // Each scope is searched with the same filters, so the memo in searchFrames hits
                // only when consecutive scopes share a component mapping id.
                var scopeFrames = searchFrames(logStorageDir, request.Filters, componentStructure, request.RdiStructuresByComponentMappingId);

                foreach (var scopeFrame in scopeFrames.Frames)
                {
                    filteredFrames.Add(new RdiFilteredFrame(requestedScope, scopeFrame, scopeFrame.UnfilteredScopeFrameIndex + outerScopeTransientId, filteredFrameIndex));
                    filteredFrameIndex++;
                }

                // A transient id of 0 means the scope is not in the log; its frames add nothing to
                // the offset, and startingScope keeps its last value.
                var thisScopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(requestedScope.StartingScopeId);

                if (thisScopeTransientId > 0)
                {
                    startingScope = componentStructure.StartingScopes.GetElementByTransientId(thisScopeTransientId);

                    var logReader = ServiceLocator.Get<IRdiLogFileReader>();
                    logReader.Initialise(logStorageDir, componentStructure, request.RdiStructuresByComponentMappingId);

                    var outerFrameCount = logReader.ReadOuterScopeFrameCount(thisScopeTransientId);

                    outerScopeTransientId += outerFrameCount;
                }
            }

            RdiFilteredFrame frame = null;

            // Under IsFlatAndFiltered the index is a position in the filtered list, and an index
            // at or past the end leaves frame null.
            if (request.ScopeFrameIndex.Kind == RdiRequestedScopeFrameIndexKind.IsFlatAndFiltered)
            {
                if (request.ScopeFrameIndex.Index < filteredFrames.Count)
                    frame = filteredFrames[(int)request.ScopeFrameIndex.Index];
            }

            // IsFlatAndUnfiltered needs an exact match on the flat unfiltered index, so an index
            // whose frame was filtered out finds nothing.
            if (request.ScopeFrameIndex.Kind == RdiRequestedScopeFrameIndexKind.IsFlatAndUnfiltered)
                frame = filteredFrames.FirstOrDefault(f => f.UnfilteredFrameIndex == request.ScopeFrameIndex.Index);

            // Picks the smallest distance, and OrderBy is stable, so ties go to the earlier frame.
            // Example: unfiltered indexes 1, 3, 5, 7 and a request for 4 give distances 3, 1, 1,
            // 3, and 3 is chosen. The cast to long keeps the difference signed, so frames before
            // the requested index are not wrapped to huge unsigned distances.
            if (request.ScopeFrameIndex.Kind == RdiRequestedScopeFrameIndexKind.NearestFlatFilteredScopeFrameIndex)
                frame = filteredFrames.OrderBy(f => Math.Abs((long)f.UnfilteredFrameIndex - request.ScopeFrameIndex.Index)).FirstOrDefault();

            if (frame != null)
                return new ResolvedScopeFrame(frame.Frame, frame.Scope.Member, frame.FilteredFrameIndex, frame.UnfilteredFrameIndex, (uint)filteredFrames.Count);

            // With nothing matched, the caller can ask to drop the filters and get the plain frame
            // instead.
            if (request.AllowFilterReset)
                return resolveUnfilteredFrame(request, logStorageDir);

            // The warning frame's scope is the last found starting scope, or an empty RdiScope if
            // none was found. Its member comes from the first requested scope, and it reports the
            // filtered frame count.
            return new ResolvedScopeFrame(new RdiScopeFrame
            {
                WarningMessage = "Requested frame does not exist in the log for the selected test.  No data is available",
                Scope = startingScope,
            }, 
            request.RequestedScopes.First().Member,
            request.ScopeFrameIndex.Index,
            request.ScopeFrameIndex.Index,
            (uint)filteredFrames.Count);
        }

        /// <summary>
        /// Fails with a message when the scope is not in the log, or when either its outer or its
        /// own frame count is zero. An index at or past the scope frame count gives a warning frame
        /// instead of a read. Results report outerFrameCount as the total, and use the frame's
        /// FilteredScopeFrameIndex for both indexes.
        /// </summary>
        private ResolvedScopeFrame resolveFrameDirectly(RdiReadScopeFrameRequest request, DirectoryPath logStorageDir)
        {
            var requestedScope = request.RequestedScopes.Single();

            var componentStructure = request.GetStructureByComponentUniqueName(requestedScope.ComponentUniqueName);

            var logReader = ServiceLocator.Get<IRdiLogFileReader>();
            logReader.Initialise(logStorageDir, componentStructure, request.RdiStructuresByComponentMappingId);

            var logScopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(requestedScope.StartingScopeId);

            if (logScopeTransientId == 0)
                return new ResolvedScopeFrame("The requested scope was not found in the log");

            var outerFrameCount = logReader.ReadOuterScopeFrameCount(logScopeTransientId);

            if (outerFrameCount == 0)
                return new ResolvedScopeFrame("The requested frame was not found in the log");

            var scopeFrameCount = logReader.ReadScopeFrameCount(logScopeTransientId);

            if (scopeFrameCount == 0)
                return new ResolvedScopeFrame("The requested frame was not found in the log");

            var scopeFrameIndex = request.ScopeFrameIndex.Index;

            if (scopeFrameIndex >= scopeFrameCount)
            {
                return new ResolvedScopeFrame(new RdiScopeFrame
                {
                    WarningMessage = "Frame " + scopeFrameIndex + " does not exist in the log for the selected test.  No data is available",
                    Scope = componentStructure.StartingScopes.GetElementByTransientId(logScopeTransientId),
                }, requestedScope.Member, scopeFrameIndex, scopeFrameIndex, outerFrameCount);
            }

            var frame = logReader.ReadScopeFrame(logScopeTransientId, scopeFrameIndex);
            
            return new ResolvedScopeFrame(frame, requestedScope.Member, frame.FilteredScopeFrameIndex, frame.FilteredScopeFrameIndex, outerFrameCount);
        }

        /// <summary>
        /// Treats the requested scopes' outer frames as one concatenated sequence and subtracts
        /// each scope's count from the wanted index until it falls inside a scope. Example: counts
        /// 3 and 4 with index 5 skip the first scope (5 - 3 = 2) and read frame 2 of the second.
        /// The loop goes on after the frame is found so that totalOuterFrames covers every scope.
        /// Scopes with no structure or no transient id count as zero.
        /// </summary>
        private ResolvedScopeFrame resolveFlattenedFrame(RdiReadScopeFrameRequest request, DirectoryPath logStorageDir)
        {
            var frameToFind = request.ScopeFrameIndex.Index;

            uint totalOuterFrames = 0;
            var outerFrameCounts = new Dictionary<RdiScopeDurableId, uint>();

            RdiScopeFrame frame = null;
            RdiRequestedScope selectedRequestedScope = null;

            foreach (var requestedScope in request.RequestedScopes)
            {
                RdiDataRequest.CheckForCancellation();

                var componentStructure = request.GetStructureByComponentUniqueName(requestedScope.ComponentUniqueName);

                if (componentStructure == null)
                {
                    outerFrameCounts[requestedScope.StartingScopeId] = 0;
                    continue;
                }
                
                var logScopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(requestedScope.StartingScopeId);
                if (logScopeTransientId == 0)
                {
                    outerFrameCounts[requestedScope.StartingScopeId] = 0;
                    continue;
                }

                var logReader = ServiceLocator.Get<IRdiLogFileReader>();
                logReader.Initialise(logStorageDir, componentStructure, request.RdiStructuresByComponentMappingId);

                var thisOuterFrameCount = logReader.ReadOuterScopeFrameCount(logScopeTransientId);
                outerFrameCounts[requestedScope.StartingScopeId] = thisOuterFrameCount;
                
                totalOuterFrames += thisOuterFrameCount;

                if (frame == null)
                {
                    if (frameToFind < thisOuterFrameCount)
                    {
                        frame = logReader.ReadScopeFrame(logScopeTransientId, frameToFind);
                        selectedRequestedScope = requestedScope;
                    }
                    else
                        frameToFind -= thisOuterFrameCount;
                }  
            }

            // The index is past the end of a non-empty sequence. The warning's scope and member
            // come from the first requested scope, and the total still covers every scope.
            if (frame == null && totalOuterFrames > 0)
            {
                var warningFrame = new RdiScopeFrame
                {
                    WarningMessage = "Frame " + request.ScopeFrameIndex.Index + " does not exist in the log for the selected test.  No data is available",
                };

                var lastScope = request.RequestedScopes.First();
                var lastStructure = request.GetStructureByComponentUniqueName(lastScope.ComponentUniqueName);
                    
                warningFrame.Scope = lastStructure.StartingScopes.GetElementByTransientId(lastStructure.GetScopeTransientIdFromDurableId(lastScope.StartingScopeId));

                return new ResolvedScopeFrame(warningFrame, lastScope.Member, request.ScopeFrameIndex.Index, request.ScopeFrameIndex.Index, totalOuterFrames);
            }
            
            // A not-found frame is returned when no requested scope has any outer frames in the log.
            if (frame == null)
                return new ResolvedScopeFrame("The requested frame was not found in the log");

            // The reported indexes are the requested flat index, not the position inside the
            // chosen scope.
            return new ResolvedScopeFrame(frame, selectedRequestedScope.Member, request.ScopeFrameIndex.Index, request.ScopeFrameIndex.Index, totalOuterFrames);
        }

        /// <summary>
        /// Sums counts over all requested scopes. Without filters, both totals add
        /// ReadScopeFrameCount. With filters, the filtered total adds the number of search matches
        /// and the unfiltered total still adds ReadScopeFrameCount. Scopes with no structure, no
        /// transient id or no storage path are skipped, so an unknown storage id yields 0 and 0
        /// rather than an error.
        /// </summary>
        public void RequestScopeFrameCount(RdiReadScopeFrameCountRequest request, Action<RdiQueryResult<RdiResolvedScopeFrameCount>> responseHandler)
        {
            performRdiQuery(() =>
            {
                Logger.LogLine(LogVerbosity.Debug, "Loading scope frame count for test: " + request.ContextualTest);
                
                uint filteredFrameCount = 0;
                uint unfilteredFrameCount = 0;

                if (request.RdiStructuresByComponentMappingId == null)
                    return new RdiResolvedScopeFrameCount(_unavailableRdiStructuresError);

                foreach (var requestedScope in request.RequestedScopes)
                {
                    RdiDataRequest.CheckForCancellation();
                    
                    var componentStructure = request.GetStructureByComponentUniqueName(requestedScope.ComponentUniqueName);

                    if (componentStructure == null)
                        continue;

                    var logScopeTransientId = componentStructure.GetScopeTransientIdFromDurableId(requestedScope.StartingScopeId);

                    if (logScopeTransientId == 0)
                        continue;

                    var storagePath = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                    if (storagePath == null)
                        continue;

                    if (request.Filters.Length == 0)
                    {
                        var scopeLogReader = ServiceLocator.Get<IRdiLogFileReader>();
                        scopeLogReader.Initialise(storagePath, componentStructure, request.RdiStructuresByComponentMappingId);

                        var scopeFrameCount = scopeLogReader.ReadScopeFrameCount(logScopeTransientId);
                        filteredFrameCount += scopeFrameCount;
                        unfilteredFrameCount += scopeFrameCount;
                    }
                    else
                    {
                        var frameSearchResults = searchFrames(storagePath, request.Filters, componentStructure, request.RdiStructuresByComponentMappingId);

                        filteredFrameCount += (uint)frameSearchResults.Frames.Count;

                        var outerLogReader = ServiceLocator.Get<IRdiLogFileReader>();
                        outerLogReader.Initialise(storagePath, componentStructure, request.RdiStructuresByComponentMappingId);

                        unfilteredFrameCount += outerLogReader.ReadScopeFrameCount(logScopeTransientId);
                    }
                }

                return new RdiResolvedScopeFrameCount(filteredFrameCount, unfilteredFrameCount, null);
            }, responseHandler, request.RequestId);
        }

        /// <summary>
        /// Only Filters[0] chooses which component mapping ids and data points are read, while all
        /// filters go to the search. An empty filter array throws here and becomes an error result.
        /// For each pair with a known structure and a nonzero transient id, the matching frames'
        /// values for that data point are collected. Consecutive data points under one mapping id
        /// repeat identical searches, which the searchFrames memo answers.
        /// </summary>
        public void RequestDataPointValues(RdiReadDataValuesRequest request, Action<RdiQueryResult<RdiReadDataValuesResponse>> responseHandler)
        {
            performRdiQuery(() =>
            {
                Logger.LogLine(LogVerbosity.Debug, "Loading data point values for test: " + request.ContextualTest);

                var allValues = new List<RdiDataPointValue>(20000);
                var anyDataPointsFound = false;
                var unsearchableFrameCount = 0;

                var storagePath = _rdiSnapshot.GetTestStoragePath(request.RdiStorageId);

                if (storagePath == null)
                    return new RdiReadDataValuesResponse("The log for this test was not found.  Please re-run the test");
                
                if (request.RdiStructuresByComponentMappingId == null)
                    return new RdiReadDataValuesResponse(_unavailableRdiStructuresError);

                foreach (var componentMappingId in request.Filters[0].ComponentMappingIds)
                {
                    foreach (var dataPointDurableId in request.Filters[0].DataPoints)
                    {
                        var componentStructure = request.RdiStructuresByComponentMappingId.TryGet(componentMappingId);

                        if (componentStructure == null)
                            continue;

                        var dataPointTransientId = componentStructure.GetDataPointTransientIdFromDurableId(dataPointDurableId);

                        if (dataPointTransientId == 0)
                            continue;

                        anyDataPointsFound = true;

                        var frameSearchResults = searchFrames(storagePath, request.Filters, componentStructure, request.RdiStructuresByComponentMappingId);

                        // Added once per data point searched, not once per component.
                        unsearchableFrameCount += frameSearchResults.UnsearchableFrameCount;

                        foreach (var frame in frameSearchResults.Frames)
                            allValues.AddRange(frame.GetAllDataValues().Where(v => v.DataPoint.TransientId == dataPointTransientId));
                    }
                }

                // Tells "no such data point" apart from "data point present but no matching
                // values", which gives an empty set.
                if (!anyDataPointsFound)
                    return new RdiReadDataValuesResponse("The requested data point was not found in the log");

                RdiDataValueSet valueSet;

                // Values are ordered by log position first. Deduplication compares the values with
                // null replaced by "(null)" and drops their positions; without deduplication each
                // value keeps its log position.
                if (request.DeduplicateValues)
                {
                    valueSet = new RdiDataValueSet(allValues
                        .OrderBy(v => v.LogPosition)
                        .Select(v => v.Value ?? "(null)")
                        .Distinct()
                        .ToArray());
                }
                else
                {
                    valueSet = new RdiDataValueSet(allValues
                        .OrderBy(v => v.LogPosition)
                        .Select(v => new RdiDataValueDetails(v.Value, v.LogPosition))
                        .ToArray());
                }
                
                // Taken before truncation so the response reports how many values existed.
                // Example: 250 values with a limit of 100 report 250 while returning 100.
                var totalValueCount = valueSet.Count;
                
                valueSet.LimitValues(request.DataValueLimit);

                Logger.LogLine(LogVerbosity.Debug, valueSet.Count + " RDI data values were loaded for test: " + request.ContextualTest);

                return new RdiReadDataValuesResponse(valueSet, totalValueCount, unsearchableFrameCount);
            }, responseHandler, request.RequestId);
        }
    }

    /// <summary>
    /// Pairs a data value with its log position. Value shows null as "(null)", but the raw value is
    /// what is serialized, so null round-trips as null. Deserialize must read the fields in the
    /// order Serialize writes them: value first, then the UInt64.
    /// </summary>
    public class RdiDataValueDetails : ISelfSerializable
    {
        private object _value;

        public RdiDataValueDetails(object value, ulong logSequence)
        {
            _value = value;
            LogSequence = logSequence;
        }
        
        public object Value => _value ?? "(null)";

        public ulong LogSequence { get; private set; }
        
        public void Serialize(SerializationContext context)
        {
            context.Serializer.Serialize(context, _value);
            context.Writer.Write(LogSequence);
        }

        public void Deserialize(DeserializationContext context)
        {
            _value = context.Serializer.Deserialize(context);
            LogSequence = context.Reader.ReadUInt64();
        }
    }

    [Serializable]
    [RequiresTypeForSerialization(typeof(bool))]
    [RequiresTypeForSerialization(typeof(char))]
    [RequiresTypeForSerialization(typeof(sbyte))]
    [RequiresTypeForSerialization(typeof(byte))]
    [RequiresTypeForSerialization(typeof(short))]
    [RequiresTypeForSerialization(typeof(ushort))]
    [RequiresTypeForSerialization(typeof(int))]
    [RequiresTypeForSerialization(typeof(uint))]
    [RequiresTypeForSerialization(typeof(long))]
    [RequiresTypeForSerialization(typeof(ulong))]
    [RequiresTypeForSerialization(typeof(float))]
    [RequiresTypeForSerialization(typeof(double))]
    [RequiresTypeForSerialization(typeof(string))]
    [RequiresTypeForSerialization(typeof(RdiCustomDataTypePayload))]
    public class RdiDataValueSet
    {
        /// <summary>
        /// Exactly one of the two arrays is set, chosen by the constructor, and IsDeduplicated
        /// reports which one.
        /// </summary>
        public RdiDataValueSet(object[] values)
        {
            DeduplicatedValues = values;
        }

        public RdiDataValueSet(RdiDataValueDetails[] values)
        {
            Values = values;
        }

        public int Count => IsDeduplicated ? DeduplicatedValues.Length : Values.Length;

        public bool IsDeduplicated => DeduplicatedValues != null;
        
        /// <summary>
        /// Keeps only the first limit entries of whichever array is in use; an array shorter than
        /// the limit is left alone. Example: 5 entries with limit 3 keep the first 3, and limit 0
        /// leaves an empty array. A negative limit throws when the new array is allocated.
        /// </summary>
        public void LimitValues(int limit)
        {
            if (IsDeduplicated)
            {
                if (DeduplicatedValues.Length < limit)
                    return;

                var limitedValues = new object[limit];
                Array.Copy(DeduplicatedValues, limitedValues, limit);
                DeduplicatedValues = limitedValues;
            }
            else
            {
                if (Values.Length < limit)
                    return;

                var limitedValues = new RdiDataValueDetails[limit];
                Array.Copy(Values, limitedValues, limit);
                Values = limitedValues;
            }
        }

        public object[] DeduplicatedValues { get; private set; }

        public RdiDataValueDetails[] Values { get; private set; }
    }

    /// <summary>
    /// Records a search match together with the requested scope it came from and its positions in
    /// the flat unfiltered and filtered sequences that resolveFilteredFrame builds.
    /// </summary>
    public class RdiFilteredFrame
    {
        public RdiFilteredFrame(RdiRequestedScope scope, RdiScopeFrame frame, uint unfilteredFrameIndex, uint filteredFrameIndex)
        {
            Scope = scope;
            Frame = frame;
            UnfilteredFrameIndex = unfilteredFrameIndex;
            FilteredFrameIndex = filteredFrameIndex;
        }

        public RdiRequestedScope Scope { get; }

        public RdiScopeFrame Frame { get; }

        public uint UnfilteredFrameIndex { get; }

        public uint FilteredFrameIndex { get; }
    }

    /// <summary>
    /// Immutable bundle of where a frame sits in the log; OuterFrameEndInLog is
    /// default(RdiFilePointer) unless given.
    /// </summary>
    public class RdiFrameReadingParameters
    {
        public RdiFrameReadingParameters(uint outerScopeTransientId, RdiScopeTableEntry scopeTableEntry, uint scopeFrameIndex, RdiFilePointer frameStartInLog, RdiFilePointer outerFrameEndInLog = default(RdiFilePointer))
        {
            OuterScopeTransientId = outerScopeTransientId;
            ScopeTableEntry = scopeTableEntry;
            ScopeFrameIndex = scopeFrameIndex;
            FrameStartInLog = frameStartInLog;
            OuterFrameEndInLog = outerFrameEndInLog;
        }

        public uint OuterScopeTransientId { get; }
        public RdiScopeTableEntry ScopeTableEntry { get; }
        public uint ScopeFrameIndex { get; }
        public RdiFilePointer FrameStartInLog { get; }
        public RdiFilePointer OuterFrameEndInLog { get; }
    }

    /// <summary>
    /// Frames matching a search, plus a count of frames the search could not examine. searchFrames
    /// may hand the same instance to several callers.
    /// </summary>
    [Serializable]
    public class RdiFrameSearchResult
    {
        public List<RdiScopeFrame> Frames { get; } = new List<RdiScopeFrame>();
        public int UnsearchableFrameCount;
    }
}
