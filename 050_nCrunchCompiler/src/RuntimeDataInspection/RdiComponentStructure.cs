/*
 * Holds the serializable inspection structure of one component: scope, data point, data reference
 * and control flow line indexes, plus per-scope and per-data-point settings, and answers lookups
 * over them. Scopes link upward through ParentScopeTransientId, and 0 ends that chain. The walks
 * below rely on transient ids being ordered so that a scope's nested scopes and data points follow
 * it in consecutive ids. The maps from durable to transient ids, the first-data-point-per-scope
 * index and the Id are built on first use and are not serialized, so a deserialized copy rebuilds
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.InlineDirectives;


namespace nCrunch.Compiler.RuntimeDataInspection
{
    [System.Serializable]
    public class RdiComponentStructure
    {
        [System.NonSerialized]
        private Dictionary<RdiScopeDurableId, uint> _scopeTransientIdByDurableId;

        [System.NonSerialized]
        private Dictionary<RdiDataPointDurableId, uint> _dataPointTransientIdByDurableId;

        /// <summary>
        /// Maps each scope to the transient id of its first data point; indexDataPointsByScope
        /// builds it and GetAllDataPointsForScope reads it.
        /// </summary>
        [System.NonSerialized]
        private volatile Dictionary<uint, uint> _firstDataPointTransientIdByScopeTransientId;

        [System.NonSerialized]
        private RdiComponentStructureId _id;

        public Dictionary<uint, BoolSettingValue> EnableRdiSettingsByScopeTransientId;
        public Dictionary<uint, uint> MethodDataLimitSettingsByScopeTransientId;
        public Dictionary<uint, uint> StringLengthLimitSettingsByDataPointTransientId;

        public RdiScopeIndex StartingScopes { get; set; }
        public RdiScopeIndex EndingScopes { get; set; }
        public RdiDataPointIndex DataPoints { get; set; }
        public RdiDataReferenceIndex DataReferences { get; set; }
        public RdiControlFlowLineIndex ControlFlowLines { get; set; }

        public int ComponentMappingId { get; set; }
        public ComponentUniqueName ComponentUniqueName { get; set; }

        public ComponentSourceLineMap SourceLineMap { get; set; }

        public RdiComponentStructureId Id
        {
            get
            {
                // The hash is computed only once, so changes made to the indexes after the first
                // read do not change the Id.
                if (_id != null)
                    return _id;

                // Each index folds into the same running hash in a fixed order, so reordering
                // these calls changes every Id.
                var hash = new FNV64(2166136261ul);

                StartingScopes.Hash(ref hash);
                EndingScopes.Hash(ref hash);
                DataPoints.Hash(ref hash);
                DataReferences.Hash(ref hash);
                // A null ControlFlowLines adds nothing to the hash.
                ControlFlowLines?.Hash(ref hash);

                _id = new RdiComponentStructureId(ComponentMappingId, hash.Value);
                return _id;
            }
        }

        /// <summary>
        /// Scans data points in transient id order and records, for each scope, the id of the first
        /// data point seen for it. For scopes [5,5,7,5] on ids 1 to 4, the result is {5:1, 7:3};
        /// the later 5 does not overwrite the first.
        /// </summary>
        private void indexDataPointsByScope()
        {
            var dataPointIndex = new Dictionary<uint, uint>(StartingScopes.Count);

            // Starting at 0 means that leading data points whose scope id is 0 are skipped and
            // never indexed.
            var currentScopeId = 0u;
            foreach(var dataPoint in DataPoints.GetAllElements())
            {
                if (dataPoint.ScopeTransientId == currentScopeId)
                    continue;

                currentScopeId = dataPoint.ScopeTransientId;
                if (!dataPointIndex.ContainsKey(currentScopeId))
                    dataPointIndex[currentScopeId] = dataPoint.TransientId;
            }

            // The map is assigned only after it is filled, so a reader of the volatile field sees
            // either null or the whole map; concurrent first calls may each build one, and the
            // last assignment stays.
            _firstDataPointTransientIdByScopeTransientId = dataPointIndex;
        }

        /// <summary>
        /// True when parentScopeId is the child itself or any of its ancestors, found by following
        /// ParentScopeTransientId until it reaches 0.
        /// </summary>
        private bool isUnderParentScope(uint childScopeId, uint parentScopeId)
        {
            if (childScopeId == parentScopeId)
                return true;

            for (var checkScope = StartingScopes.GetElementByTransientId(childScopeId);
                checkScope.ParentScopeTransientId != 0;
                checkScope = StartingScopes.GetElementByTransientId(checkScope.ParentScopeTransientId))
            {
                if (checkScope.ParentScopeTransientId == parentScopeId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// As an iterator, it builds the index on first enumeration, not on the call. It starts at
        /// the scope's first data point and walks consecutive ids while each point lies in the
        /// scope or a nested scope, yielding only the points directly in the scope. For scope 3
        /// with child 4 and points 10(3), 11(4), 12(3), 13(6), it yields 10 and 12 and stops at 13.
        /// A scope with no data points yields nothing.
        /// </summary>
        public IEnumerable<RdiDataPoint> GetAllDataPointsForScope(uint scopeTransientId)
        {
            if (_firstDataPointTransientIdByScopeTransientId == null)
                indexDataPointsByScope();

            if (!_firstDataPointTransientIdByScopeTransientId.TryGetValue(scopeTransientId, out var dataPointId))
                yield break;

            while (DataPoints.IsValidTransientId(dataPointId))
            {
                var dataPoint = DataPoints.GetElementByTransientId(dataPointId);

                if (!isUnderParentScope(dataPoint.ScopeTransientId, scopeTransientId))
                    yield break;

                if (dataPoint.ScopeTransientId == scopeTransientId)
                    yield return dataPoint;

                dataPointId++;
            }
        }

        /// <summary>
        /// Returns every scope nested at any depth below the given scope, excluding the scope
        /// itself, or an empty list when there are none.
        /// </summary>
        public List<uint> GetAllScopeTransientIdsWithinScope(uint scopeTransientId)
        {
            var currentScopeId = scopeTransientId;

            // Climbs to the enclosing scope flagged IsOuterScope, which is where the scan below
            // starts.
            while(true)
            {
                var scope = StartingScopes.GetElementByTransientId(currentScopeId);
                if (scope.IsOuterScope)
                    break;

                currentScopeId = scope.ParentScopeTransientId;
            }

            var scopeTransientIds = new List<uint>(8);

            // Scans ids upward from the outer scope while they stay inside it, which relies on a
            // scope tree taking consecutive transient ids.
            for (var testScopeId = currentScopeId; StartingScopes.IsValidTransientId(testScopeId) && isUnderParentScope(testScopeId, currentScopeId); testScopeId++)
            {
                if (isUnderParentScope(testScopeId, scopeTransientId) && testScopeId != scopeTransientId)
                    scopeTransientIds.Add(testScopeId);
            }

            return scopeTransientIds;
        }

        /// <summary>
        /// Returns 0 when the durable id is unknown. The map is built under a lock with a second
        /// null check, so concurrent first callers build it once; ToDictionary throws if two scopes
        /// share a durable id.
        /// </summary>
        public uint GetScopeTransientIdFromDurableId(RdiScopeDurableId durableId)
        {
            if (_scopeTransientIdByDurableId == null)
            {
                lock (this)
                {
                    if (_scopeTransientIdByDurableId == null)
                        _scopeTransientIdByDurableId = StartingScopes.GetAllElements().ToDictionary(e => e.DurableId, e => e.TransientId);
                }
            }

            return _scopeTransientIdByDurableId.TryGetValue(durableId, out var transientId) ? transientId : 0;
        }

        /// <summary>
        /// Tries the candidates in array order and returns the first one that resolves to a nonzero
        /// transient id, or 0 when none do or the array is empty.
        /// </summary>
        public uint GetDataPointTransientIdFromPossibleDurableIds(RdiDataPointDurableId[] durableIds)
        {
            foreach(var durableId in durableIds)
            {
                var transientId = GetDataPointTransientIdFromDurableId(durableId);
                if (transientId > 0)
                    return transientId;
            }

            return 0;
        }

        public uint GetDataPointTransientIdFromDurableId(RdiDataPointDurableId durableId)
        {
            if (_dataPointTransientIdByDurableId == null)
            {
                lock (this)
                {
                    if (_dataPointTransientIdByDurableId == null)
                        _dataPointTransientIdByDurableId = DataPoints.GetAllElements().ToDictionary(e => e.DurableId, e => e.TransientId);
                }
            }

            return _dataPointTransientIdByDurableId.TryGetValue(durableId, out var transientId) ? transientId : 0;
        }

        /// <summary>
        /// Climbs until a scope has ParentScopeTransientId 0, whereas GetOuterScopeTransientId
        /// stops at the first scope flagged IsOuterScope.
        /// </summary>
        public RdiScope GetOuterScopeForDataPoint(uint dataPointTransientId)
        {
            var dataPoint = DataPoints.GetElementByTransientId(dataPointTransientId);
            var scope = StartingScopes.GetElementByTransientId(dataPoint.ScopeTransientId);

            while (scope.ParentScopeTransientId != 0)
                scope = StartingScopes.GetElementByTransientId(scope.ParentScopeTransientId);

            return scope;
        }

        public uint GetOuterScopeTransientId(uint scopeTransientId)
        {
            var scope = StartingScopes.GetElementByTransientId(scopeTransientId);
            while(!scope.IsOuterScope)
                scope = StartingScopes.GetElementByTransientId(scope.ParentScopeTransientId);

            return scope.TransientId;
        }
    }
}
