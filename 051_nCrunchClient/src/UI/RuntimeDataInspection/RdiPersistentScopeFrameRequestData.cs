/*
 * Immutable description of a scope frame request that stays with an open overlay so it can be
 * issued again. One factory builds a single-test request with requested scopes and a navigation
 * origin. The other builds an aggregation request with no test or scopes and an empty origin.
 * FrameIndex holds the flat frame index or the aggregation frame index, depending on which factory
 * was used.
 */
using System;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Client.UI.RuntimeDataInspection.Aggregation;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiPersistentScopeFrameRequestData
    {
        public static RdiPersistentScopeFrameRequestData CreateForNormalRequest(Guid requestId, TestName test, SelectedDocumentLine documentLine, RdiRequestedScope[] requestedScopes, RdiDataPointFilter[] activeFilters, RdiScopeFrameIdentifier navigationOrigin, uint flatScopeFrameIndex, bool forUserInterface = true)
        {
            return new RdiPersistentScopeFrameRequestData(requestId, test, documentLine, requestedScopes, activeFilters, navigationOrigin, flatScopeFrameIndex, null, forUserInterface);
        }

        public static RdiPersistentScopeFrameRequestData CreateForAggregation(Guid requestId, SelectedDocumentLine documentLine, RdiDataPointFilter[] activeFilters, uint aggregationFrameIndex, RdiScopeFrameAggregation aggregation, bool forUserInterface = true)
        {
            // Test and RequestedScopes are null here, so code checking this data must look at
            // Aggregation instead.
            return new RdiPersistentScopeFrameRequestData(requestId, null, documentLine, null, activeFilters, RdiScopeFrameIdentifier.Empty, aggregationFrameIndex, aggregation, forUserInterface);
        }

        private RdiPersistentScopeFrameRequestData(Guid requestId, TestName test, SelectedDocumentLine documentLine, RdiRequestedScope[] requestedScopes, RdiDataPointFilter[] activeFilters, RdiScopeFrameIdentifier navigationOrigin, uint flatScopeFrameIndex, RdiScopeFrameAggregation aggregation, bool forUserInterface)
        {
            RequestId = requestId;
            ForUserInterface = forUserInterface;
            Test = test;
            DocumentLine = documentLine;
            ActiveFilters = activeFilters;
            NavigationOrigin = navigationOrigin;
            RequestedScopes = requestedScopes;
            FrameIndex = flatScopeFrameIndex;
            Aggregation = aggregation;
        }

        public bool ForUserInterface { get; }
        public Guid RequestId { get; }
        public TestName Test { get; }
        public SelectedDocumentLine DocumentLine { get; }
        public RdiScopeFrameIdentifier NavigationOrigin { get; }
        public RdiRequestedScope[] RequestedScopes { get; }
        public RdiDataPointFilter[] ActiveFilters { get; }
        public uint FrameIndex { get; }
        public RdiScopeFrameAggregation Aggregation { get; }

        /// <summary>
        /// Keeps every value except the id. The arrays and the aggregation are the same references,
        /// not copies. Because the tracker matches by RequestId, the clone counts as a separate
        /// overlay.
        /// </summary>
        public RdiPersistentScopeFrameRequestData CloneForNewRequest(Guid newRequestId)
        {
            return new RdiPersistentScopeFrameRequestData(newRequestId, Test, DocumentLine, RequestedScopes, ActiveFilters, NavigationOrigin, FrameIndex, Aggregation, ForUserInterface);
        }
    }
}
