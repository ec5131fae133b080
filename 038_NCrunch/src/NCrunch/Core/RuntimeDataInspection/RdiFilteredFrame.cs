/*
 * Pairs a frame found by a filtered search with its requested scope, its position among all
 * filtered frames, and its unfiltered position shifted past the earlier scopes' frames.
 */
namespace nCrunch.Core.RuntimeDataInspection
{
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
}
