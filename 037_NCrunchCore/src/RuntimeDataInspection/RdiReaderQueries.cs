/*
 * Serializable requests for a test's scope frame count and for a single scope frame, both adding
 * requested scopes and filters to the shared test request fields. The frame request also names
 * which frame is wanted and whether a filter reset is allowed. It defines value equality over
 * store id, frame index, scopes and filters, so equal requests match in hashed collections.
 * RdiRequestedScopeFrameIndex pairs an index with a kind and compares by both.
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
        public RdiReadScopeFrameCountRequest(Guid requestId, TestName contextualTest, RdiRequestedScope[] requestedScopes, RdiDataPointExpandedFilter[] filters, String rdiStorageId, Dictionary<Int32, RdiComponentStructure> rdiStructuresByComponentMappingId)
        : base(requestId, contextualTest, rdiStorageId, rdiStructuresByComponentMappingId)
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
        public RdiReadScopeFrameRequest(Guid requestId, TestName contextualTest, RdiRequestedScope[] requestedScopes, RdiDataPointExpandedFilter[] filters, String rdiStorageId, Dictionary<Int32, RdiComponentStructure> rdiStructuresByComponentMappingId, RdiRequestedScopeFrameIndex scopeFrameIndex, bool allowFilterReset)
        : base(requestId, contextualTest, rdiStorageId, rdiStructuresByComponentMappingId)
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
        /// Combines with XOR, which ignores order: scopes [A, B] and [B, A] hash alike, and two
        /// equal elements cancel out. This stays consistent with the ordered Equals, since equal
        /// requests still hash equally. AllowFilterReset, RequestId and the test take no part in
        /// either.
        /// </summary>
        public override int GetHashCode()
        {
            int combinedCode = RdiStorageId.GetHashCode() ^ ScopeFrameIndex.GetHashCode();
            foreach (var scope in RequestedScopes)
                combinedCode = combinedCode ^ scope.GetHashCode();
            foreach (var filter in Filters)
                combinedCode = combinedCode ^ filter.GetHashCode();
            return combinedCode;
        }

        public override bool Equals(object obj)
        {
            var other = obj as RdiReadScopeFrameRequest;
            if (other == null)
                return false;

            // Lengths are compared first, so the element loops below never index past the other
            // request's arrays. Elements must then match position by position.
            if (RdiStorageId != other.RdiStorageId || ScopeFrameIndex != other.ScopeFrameIndex || RequestedScopes.Length != other.RequestedScopes.Length || Filters.Length != other.Filters.Length)
                return false;

            for (int i = 0; i < RequestedScopes.Length; i++)
                if (!RequestedScopes[i].Equals(other.RequestedScopes[i]))
                    return false;

            for (int i = 0; i < Filters.Length; i++)
                if (!Filters[i].Equals(other.Filters[i]))
                    return false;

            return true;
        }
    }

    [Serializable]
    public struct RdiRequestedScopeFrameIndex
    {
        public RdiRequestedScopeFrameIndex(RdiRequestedScopeFrameIndexKind kind, UInt32 scopeFrameIndex)
        {
            Kind = kind;
            Index = scopeFrameIndex;
        }

        public RdiRequestedScopeFrameIndexKind Kind { get; }

        public UInt32 Index { get; }

        /// <summary>
        /// Boxed comparison for object callers. The typed overload and the == and != operators
        /// compare Kind and Index the same way.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is RdiRequestedScopeFrameIndex))
                return false;

            var other = (RdiRequestedScopeFrameIndex)obj;
            return other.Kind == Kind && other.Index == Index;
        }

        public bool Equals(RdiRequestedScopeFrameIndex other)
        {
            return other.Kind == Kind && other.Index == Index;
        }

        public static bool operator ==(RdiRequestedScopeFrameIndex a, RdiRequestedScopeFrameIndex b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(RdiRequestedScopeFrameIndex a, RdiRequestedScopeFrameIndex b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// XOR of both parts, so equal pairs always hash equally, as Equals requires.
        /// </summary>
        public override int GetHashCode()
        {
            return Kind.GetHashCode() ^ Index.GetHashCode();
        }
    }
}
