/*
 * Holds the runtime-data-inspection layout of one component: the starting and ending scope
 * indexes, the data point, data reference and control flow line indexes, and setting tables keyed
 * by transient ids. Id folds the indexes and ComponentMappingId into a cached identifier.
 * Durable-to-transient id maps and the first-data-point-per-scope map are built on first use and
 * excluded from serialization, so a deserialized instance rebuilds them lazily. Scope queries
 * climb parent links through StartingScopes. They also scan consecutive transient ids, stopping at
 * the first id that falls outside the scope being examined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Compiler.InlineDirectives;

namespace nCrunch.Compiler.RuntimeDataInspection;

[Serializable]
public class RdiComponentStructure
{
    /// <summary>
    /// Null until first lookup, including after deserialization; built from every starting scope
    /// under a lock on this instance.
    /// </summary>
    [NonSerialized]
    private Dictionary<RdiScopeDurableId, uint> _scopeTransientIdByDurableId;

    [NonSerialized]
    private Dictionary<RdiDataPointDurableId, uint> _dataPointTransientIdByDurableId;

    /// <summary>
    /// Maps a scope transient id to the transient id of the first data point seen for it. It is
    /// assigned only once fully built by indexDataPointsByScope.
    /// </summary>
    [NonSerialized]
    private volatile Dictionary<uint, uint> _firstDataPointTransientIdByScopeTransientId;
    /// <summary>
    /// Cached result of Id. Once computed, later changes to the indexes do not change it.
    /// </summary>
    [NonSerialized]
    private RdiComponentStructureId _id;

    public RdiScopeIndex StartingScopes { get; set; }
    public RdiScopeIndex EndingScopes { get; set; }
    public RdiDataPointIndex DataPoints { get; set; }
    public RdiDataReferenceIndex DataReferences { get; set; }
    public Dictionary<uint, BoolSettingValue> EnableRdiSettingsByScopeTransientId;
    public Dictionary<uint, uint> MethodDataLimitSettingsByScopeTransientId;
    public Dictionary<uint, uint> StringLengthLimitSettingsByDataPointTransientId;
    public RdiControlFlowLineIndex ControlFlowLines { get; set; }
    public int ComponentMappingId { get; set; }
    public ComponentUniqueName ComponentUniqueName { get; set; }
    public ComponentSourceLineMap SourceLineMap { get; set; }

    public RdiComponentStructureId Id
    {
        get
        {
            if (_id != null)
                return _id;

            // Seed for the running hash. The order of the Hash calls below is part of the result,
            // since each folds into the same state.
            const ulong fnvOffsetBasisForUint32Data = 2166136261u;
            var hash = new FNV64(fnvOffsetBasisForUint32Data);
            StartingScopes.Hash(ref hash);
            EndingScopes.Hash(ref hash);
            DataPoints.Hash(ref hash);
            DataReferences.Hash(ref hash);
            // When ControlFlowLines is null it is skipped, and the id depends on the other four
            // indexes only.
            ControlFlowLines?.Hash(ref hash);

            _id = new RdiComponentStructureId(ComponentMappingId, hash.Value);
            return _id;
        }
    }

    /// <summary>
    /// Records a scope only when the scope id changes from the previous data point, and keeps the
    /// first entry. For scopes 3,3,4,3 the map holds 3 at the first point and 4 at the third; the
    /// return to 3 is ignored. lastScope starts at 0, so points with scope 0 are never recorded.
    /// </summary>
    private void indexDataPointsByScope()
    {
        var dataPointsByScope = new Dictionary<uint, uint>(StartingScopes.Count);

        var lastScope = (uint) 0;
        foreach (var dataPoint in DataPoints.GetAllElements())
        {
            if (dataPoint.ScopeTransientId != lastScope)
            {
                lastScope = dataPoint.ScopeTransientId;
                if (!dataPointsByScope.ContainsKey(lastScope))
                    dataPointsByScope[lastScope] = dataPoint.TransientId;
            }
        }
        _firstDataPointTransientIdByScopeTransientId = dataPointsByScope;
    }

    /// <summary>
    /// True when the ids are equal or the parent is any ancestor, found by climbing
    /// ParentScopeTransientId until it is 0. With chain 9→7→5, isUnderParentScope(9, 5) is true.
    /// </summary>
    private bool isUnderParentScope(uint childScopeId, uint parentScopeId)
    {
        if (childScopeId == parentScopeId)
            return true;

        var childScope = StartingScopes.GetElementByTransientId(childScopeId);
        while (childScope.ParentScopeTransientId != 0)
        {
            if (childScope.ParentScopeTransientId == parentScopeId)
                return true;
            childScope = StartingScopes.GetElementByTransientId(childScope.ParentScopeTransientId);
        }

        return false;
    }

    /// <summary>
    /// Starts at the scope's first data point and walks consecutive ids. Points of nested scopes
    /// are stepped over but not yielded, and the walk ends at the first point outside the scope's
    /// subtree or at an invalid id. An unknown scope yields nothing.
    /// </summary>
    public IEnumerable<RdiDataPoint> GetAllDataPointsForScope(uint scopeTransientId)
    {
        if (_firstDataPointTransientIdByScopeTransientId == null)
            indexDataPointsByScope();

        if (!_firstDataPointTransientIdByScopeTransientId.TryGetValue(scopeTransientId, out var dataPointTransientId))
            yield break;

        while (DataPoints.IsValidTransientId(dataPointTransientId))
        {
            var dataPoint = DataPoints.GetElementByTransientId(dataPointTransientId);
            if (!isUnderParentScope(dataPoint.ScopeTransientId, scopeTransientId))
                yield break;
            if (dataPoint.ScopeTransientId == scopeTransientId)
                yield return dataPoint;

            dataPointTransientId++;
        }
    }

    /// <summary>
    /// Climbs to the outer scope, then scans consecutive scope ids from it until one leaves its
    /// subtree. It collects strict descendants of the requested scope. For outer 5 with child 6
    /// (whose child is 7) and child 8, asking for 6 returns [7].
    /// </summary>
    public List<uint> GetAllScopeTransientIdsWithinScope(uint scopeTransientId)
    {
        var outermostScope = scopeTransientId;
        while (true)
        {
            var scope = StartingScopes.GetElementByTransientId(outermostScope);
            if (scope.IsOuterScope) break;
            outermostScope = scope.ParentScopeTransientId;
        }

        var scopes = new List<uint>(8);

        var i = outermostScope;
        while (StartingScopes.IsValidTransientId(i))
        {
            if (!isUnderParentScope(i, outermostScope)) break;
            if (isUnderParentScope(i, scopeTransientId) && i != scopeTransientId) scopes.Add(i);

            i++;
        }

        return scopes;
    }

    public uint GetScopeTransientIdFromDurableId(RdiScopeDurableId durableId)
    {
        // Double-checked lock so only one thread builds the map. ToDictionary throws if two scopes
        // share a durable id.
        if (_scopeTransientIdByDurableId == null)
        {
            lock (this)
            {
                if (_scopeTransientIdByDurableId == null)
                {
                    _scopeTransientIdByDurableId = StartingScopes.GetAllElements().ToDictionary(e => e.DurableId,
                        e => e.TransientId);
                }
            }
        }

        // 0 means not found; callers such as GetDataPointTransientIdFromPossibleDurableIds treat
        // only values above 0 as hits.
        return _scopeTransientIdByDurableId.TryGetValue(durableId, out var id) ? id : 0;
    }

    /// <summary>
    /// Tries the candidates in array order and returns the first that maps to a data point. An
    /// empty array or no match gives 0.
    /// </summary>
    public uint GetDataPointTransientIdFromPossibleDurableIds(RdiDataPointDurableId[] durableIds)
    {
        foreach (var durableId in durableIds)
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
                {
                    _dataPointTransientIdByDurableId = DataPoints.GetAllElements().ToDictionary
                        (e => e.DurableId, e=>e.TransientId);
                }
            }
        }

        // 0 means the durable id is not in DataPoints.
        return _dataPointTransientIdByDurableId.TryGetValue(durableId, out var id) ? id : 0;
    }

    /// <summary>
    /// Climbs until a scope has parent id 0 and returns that root scope object.
    /// </summary>
    public RdiScope GetOuterScopeForDataPoint(uint dataPointTransientId)
    {
        var dataPoint = DataPoints.GetElementByTransientId(dataPointTransientId);
        var scope = StartingScopes.GetElementByTransientId(dataPoint.ScopeTransientId);
        while (scope.ParentScopeTransientId != 0)
        {
            scope = StartingScopes.GetElementByTransientId(scope.ParentScopeTransientId);
        }

        return scope;
    }

    /// <summary>
    /// Stops on the IsOuterScope flag, not on a zero parent id, and returns only the transient id.
    /// </summary>
    public uint GetOuterScopeTransientId(uint scopeTransientId)
    {
        var scope = StartingScopes.GetElementByTransientId(scopeTransientId);
        while (!scope.IsOuterScope)
        {
            scope = StartingScopes.GetElementByTransientId(scope.ParentScopeTransientId);
        }

        return scope.TransientId;
    }
}
