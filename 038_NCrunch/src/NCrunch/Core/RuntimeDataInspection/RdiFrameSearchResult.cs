/*
 * Matching frames from one filtered search, plus a count of frames that could not be searched.
 */
namespace nCrunch.Core.RuntimeDataInspection
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class RdiFrameSearchResult
    {
        public List<RdiScopeFrame> Frames { get; } = new List<RdiScopeFrame>();
        public int UnsearchableFrameCount;
    }
}
