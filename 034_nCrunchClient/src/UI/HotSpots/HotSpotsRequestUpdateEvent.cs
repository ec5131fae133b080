/*
 * A shared event with a row count. The parameterless constructor uses 1000, and the other
 * constructor stores the given value unchecked, so zero or negative counts pass through.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsRequestUpdateEvent : SharedEvent
    {
        private readonly int _rowCount;

        public HotSpotsRequestUpdateEvent()
        {
            _rowCount = 1000;
        }

        public HotSpotsRequestUpdateEvent(int rowCount)
        {
            _rowCount = rowCount;
        }

        public int RowCount
        {
            get { return _rowCount; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
