using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.RuntimeDataInspection.Aggregation
{
    /// <summary>
    /// Reports the newly selected scope frame index and the total frame count for one request id.
    /// The summary joins them as id, a colon, then index/total, for example ":2/5" after the id.
    /// </summary>
    public class RdiScopeFrameCountsUpdatedEvent : SharedEvent
    {
        public RdiScopeFrameCountsUpdatedEvent(Guid requestId, uint newSelectedFrameIndex, uint totalFrameCount)
        {
            RequestId = requestId;
            NewSelectedFrameIndex = newSelectedFrameIndex;
            TotalFrameCount = totalFrameCount;
        }

        public Guid RequestId { get; }
        public uint NewSelectedFrameIndex { get; }
        public uint TotalFrameCount { get; }
        protected override string GetEventSummary()
        {
            return RequestId.ToString() + ":" + NewSelectedFrameIndex.ToString() + "/" + TotalFrameCount.ToString();
        }
    }
}
