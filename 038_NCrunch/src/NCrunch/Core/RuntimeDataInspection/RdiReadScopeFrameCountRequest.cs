/*
 * Serializable requests: one for scope frame counts and one for reading a single scope frame. Both
 * carry the requested scopes and filters on top of the base request fields. The frame request
 * defines value equality over the storage id, frame index, scopes and filters, so equal requests
 * can be matched against each other. The request id, the contextual test and AllowFilterReset do
 * not take part in that equality.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
  [Serializable]
  public class RdiReadScopeFrameCountRequest : RdiTestDataRequest
  {
    public RdiReadScopeFrameCountRequest(Guid requestId, TestName contextualTest, RdiRequestedScope[] requestedScopes, RdiDataPointExpandedFilter[] filters, string rdiStorageId, Dictionary<int, RdiComponentStructure> rdiStructuresByComponentMappingId) : base(requestId, contextualTest, rdiStorageId, rdiStructuresByComponentMappingId)
    {
      RequestedScopes = requestedScopes;
      Filters = filters;
    }

    public RdiRequestedScope[] RequestedScopes { get; }
    public RdiDataPointExpandedFilter[] Filters { get; }
  }

  [Serializable]
  public class RdiReadScopeFrameRequest : RdiTestDataRequest
  {
    public RdiReadScopeFrameRequest(Guid requestId, TestName contextualTest, RdiRequestedScope[] requestedScopes, RdiDataPointExpandedFilter[] filters, string rdiStorageId, Dictionary<int, RdiComponentStructure> rdiStructuresByComponentMappingId, RdiRequestedScopeFrameIndex scopeFrameIndex, bool allowFilterReset) : base(requestId, contextualTest, rdiStorageId, rdiStructuresByComponentMappingId)
    {
      ScopeFrameIndex = scopeFrameIndex;
      RequestedScopes = requestedScopes;
      Filters = filters;
      AllowFilterReset = allowFilterReset;
    }

    public RdiRequestedScope[] RequestedScopes { get; }
    public RdiDataPointExpandedFilter[] Filters { get; }
    public RdiRequestedScopeFrameIndex ScopeFrameIndex { get; }
    public bool AllowFilterReset { get; }

    /// <summary>
    /// XOR makes the hash independent of element order, and equal requests still hash alike because
    /// Equals compares the same members. Two identical filters or scopes cancel each other out in
    /// the hash.
    /// </summary>
    public override int GetHashCode()
    {
      var result = RdiStorageId.GetHashCode() ^ ScopeFrameIndex.GetHashCode();

      foreach (var scope in RequestedScopes)
        result ^= scope.GetHashCode();

      foreach (var filter in Filters)
        result ^= filter.GetHashCode();
      
      return result;
    }

    /// <summary>
    /// Scopes and filters are compared position by position, so the same filters in a different
    /// order are not equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      var compareObj = obj as RdiReadScopeFrameRequest;
      if (compareObj == null)
        return false;

      if (RdiStorageId != compareObj.RdiStorageId || ScopeFrameIndex != compareObj.ScopeFrameIndex || RequestedScopes.Length != compareObj.RequestedScopes.Length || Filters.Length != compareObj.Filters.Length)
        return false;

      for (var scopePos = 0; scopePos < RequestedScopes.Length; scopePos++)
      {
        if (!RequestedScopes[scopePos].Equals(compareObj.RequestedScopes[scopePos]))
          return false;
      }

      for (var filterPos = 0; filterPos < Filters.Length; filterPos++)
      {
        if (!Filters[filterPos].Equals(compareObj.Filters[filterPos]))
          return false;
      }

      return true;
    }
  }
}
