/*
 * Holds the outcome of resolving a scope frame. The first constructor gives a success with the
 * frame, its member id and its filtered and unfiltered flat indexes. The second gives a failure
 * with a message only.
 */
using System;
using nCrunch.TestExecution;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public class ResolvedScopeFrame
    {
        public readonly RdiScopeFrame Frame;
        public readonly MemberId CodeMemberId;

        public string FailureMessage;
        public uint FilteredFlatScopeFrameIndex;
        public uint UnfilteredFlatScopeFrameIndex;
        public uint TotalFilteredFlatFrameCountForScope;
        /// <summary>
        /// Neither constructor sets this flag, so it stays false unless the caller assigns it after
        /// construction.
        /// </summary>
        public bool NoFiltersApplied;

        public ResolvedScopeFrame(RdiScopeFrame frame, MemberId codeMemberId, uint filteredFlatScopeFrameIndex, uint unfilteredFlatScopeFrameIndex, uint totalFilteredFlatFrameCountForScope)
        {
            Frame = frame;
            CodeMemberId = codeMemberId;
            FilteredFlatScopeFrameIndex = filteredFlatScopeFrameIndex;
            UnfilteredFlatScopeFrameIndex = unfilteredFlatScopeFrameIndex;
            TotalFilteredFlatFrameCountForScope = totalFilteredFlatFrameCountForScope;
        }

        /// <summary>
        /// On failure Frame and CodeMemberId keep their type defaults, and every index stays 0.
        /// </summary>
        public ResolvedScopeFrame(string failureMessage)
        {
            FailureMessage = failureMessage;
        }
    }
}
