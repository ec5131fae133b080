/*
 * Gathers the RDI component structures a caller needs before running its callback. It looks first
 * in the snapshot's build output, then in a local cache, and otherwise parks the request and
 * publishes an event asking the client for what is missing. CompleteRdiStructureRequest is the
 * other half: it caches the structures received, fills in every parked request, and runs the
 * callbacks whose missing sets have emptied. A shared lock guards the pending list and the set of
 * ids already asked for, so an id is published at most once while its answer is outstanding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.TestRuntime;

namespace nCrunch.GridNode;

public class NodeRdiStructureResolver
{
    private readonly ISnapshot _snapshot;
    
    /// <summary>
    /// Parked requests, each removed once nothing is left missing for it.
    /// </summary>
    private List<ActiveStructureRequest> _activeRequests = [];
    
    private readonly LightweightCache<RdiComponentStructureId, RdiComponentStructure> _cachedStructures = new(200);
    /// <summary>
    /// Ids published in an event and not yet answered by CompleteRdiStructureRequest, either
    /// delivered or reported unavailable; checked so the same id is not asked for twice.
    /// </summary>
    private readonly HashSet<RdiComponentStructureId> _structureIdsBeingRequested = [];
    private readonly object _lockHandle = new();

    public NodeRdiStructureResolver(ISnapshot snapshot)
    {
        _snapshot = snapshot;
    }

    /// <summary>
    /// One parked request: structures found so far, keyed by component mapping id, plus the ids
    /// still awaited. ResolvedStructures is settable so it can be replaced with null when a
    /// structure cannot be had.
    /// </summary>
    private class ActiveStructureRequest(
        Guid requestId,
        Action<Dictionary<int, RdiComponentStructure>> action,
        Dictionary<int, RdiComponentStructure> resolvedStructures,
        HashSet<RdiComponentStructureId> missingStructures)
    {
        public Guid RequestId { get; } = requestId;
        public Action<Dictionary<int, RdiComponentStructure>> Action { get; } = action;
        public Dictionary<int, RdiComponentStructure> ResolvedStructures { get; set; } = resolvedStructures;
        public HashSet<RdiComponentStructureId> MissingStructureIds { get; } = missingStructures;
    }

    /// <summary>
    /// If everything resolves at once, the callback runs synchronously on the caller's thread.
    /// Otherwise it runs later, on the thread that calls CompleteRdiStructureRequest.
    /// </summary>
    public void ProcessActionUsingRdiStructures(GridAddress applicableClientAddress, TestName contextualTest, Guid requestId,
        RdiComponentStructureId[] requiredStructureIds, Action<Dictionary<int, RdiComponentStructure>> action)
    {
        // ToDictionary throws if two snapshot components share a MappingId.
        var componentsByMappingId = _snapshot.SnapshotComponents.ToDictionary(c => c.MappingId);

        var resolvedStructures = new Dictionary<int, RdiComponentStructure>(requiredStructureIds.Length);
        var missingStructureIds = new HashSet<RdiComponentStructureId>();

        foreach (var requiredId in requiredStructureIds)
        {
            var component = componentsByMappingId.TryGet(requiredId.ComponentMappingId);
            // If the snapshot contains a structure for this component, resolve it (should normally be the case)
            var structure = component?.LocalBuildOutput?.InstrumentationOutput?.RdiStructure;
            // Otherwise, if a matching structure is in our resolver cache from a previous request, resolve that instead
            if (structure == null || structure.Id != requiredId)
                structure = _cachedStructures.TryGetCachedValue(requiredId); 

            if (structure != null)
                resolvedStructures[requiredId.ComponentMappingId] = structure;
            else
                missingStructureIds.Add(requiredId);
        }

        // Example: ids A, B and C are needed. A is in the snapshot and B is in the cache, so only
        // C is missing; the request is parked and C is published unless it is already in flight.
        if (missingStructureIds.Count > 0)
        {
            var request = new ActiveStructureRequest(requestId, action, resolvedStructures, missingStructureIds);

            Logger.LogLine(LogVerbosity.Verbose,
                $"RDI data request {requestId} ({contextualTest}) is waiting on RDI structures: {missingStructureIds.Select(s => s.ComponentMappingId).JoinAsStrings(",")}");

            // The lock covers only the shared list and set; the snapshot and cache lookups above
            // run without it.
            lock (_lockHandle)
            {
                _activeRequests.Add(request);

                // Ids another pending request already asked for are skipped. That reply will still
                // fill this request, because completion walks every pending request.
                var structureIdsToRequest = missingStructureIds.Where(i => !_structureIdsBeingRequested.Contains(i)).ToArray();
                if (structureIdsToRequest.Length > 0)
                {
                    _structureIdsBeingRequested.AddRange(structureIdsToRequest);

                    EventRouter.Publish(new NodeRdiStructuresRequiredEvent(applicableClientAddress, contextualTest,
                        structureIdsToRequest.ToArray(), requestId));
                }
            }
        }
        else
        {
            action(resolvedStructures);
        }
    }
    
    /// <summary>
    /// Returns the live set itself, not a copy.
    /// </summary>
    public HashSet<RdiComponentStructureId> StructureIdsBeingRequested => _structureIdsBeingRequested;

    /// <summary>
    /// Received structures are cached and cleared from the in-flight set even if no pending request
    /// is waiting for them.
    /// </summary>
    public void CompleteRdiStructureRequest(RdiComponentStructure[] additionalStructures, RdiComponentStructureId[] unavailableStructureIds)
    {
        var satisfiedActions = new List<ActiveStructureRequest>();
            
        lock (_lockHandle)
        {
            Logger.LogLine(LogVerbosity.Verbose,
                $"RDI structures received from client: {additionalStructures.Select(s => s.ComponentMappingId).JoinAsStrings(",")}");

            foreach (var structure in additionalStructures)
            {
                _structureIdsBeingRequested.Remove(structure.Id);
                
                _cachedStructures.StoreCachedValue(structure.Id, structure);
            }

            foreach (var unavailableId in unavailableStructureIds)
                _structureIdsBeingRequested.Remove(unavailableId);
            
            foreach (var activeRequest in _activeRequests)
            {
                foreach (var structure in additionalStructures)
                {
                    if (activeRequest.MissingStructureIds.Contains(structure.Id))
                    {
                        activeRequest.MissingStructureIds.Remove(structure.Id);
                        activeRequest.ResolvedStructures[structure.ComponentMappingId] = structure;
                    }
                }

                // A single unavailable id ends the whole request. Its callback then receives null
                // rather than a partial dictionary.
                foreach (var unavailableId in unavailableStructureIds)
                {
                    if (activeRequest.MissingStructureIds.Contains(unavailableId))
                    {
                        // Request is no longer going to get satisfied; just ensure it's cleared out.
                        activeRequest.MissingStructureIds.Clear();
                        activeRequest.ResolvedStructures = null!;
                    }
                }
                
                if (activeRequest.MissingStructureIds.Count == 0)
                {
                    satisfiedActions.Add(activeRequest);
                }
            }

            // Removal happens after the loop, since changing a List during foreach over it throws.
            foreach (var requestAction in satisfiedActions)
                _activeRequests.Remove(requestAction);
        }

        // Callbacks run after the lock is released, so other threads are not blocked on shared
        // state while they execute.
        foreach(var request in satisfiedActions)
        {
            Logger.LogLine(LogVerbosity.Verbose, "Completing pending RDI data request: " + request.RequestId);
            request.Action(request.ResolvedStructures);
        }
    }
}
