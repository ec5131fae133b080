/*
 * A shared event carrying one flag, IsExpanded, fixed at construction; GetEventSummary returns
 * null, so it has no summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsSetRowExpansionEvent : SharedEvent
    {
        private readonly bool _isExpanded;

        public HotSpotsSetRowExpansionEvent(bool isExpanded)
        {
            _isExpanded = isExpanded;
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
