/*
 * A shared event that carries the array of selected row ids exactly as the caller passed it,
 * without copying it; GetEventSummary returns null, so the event has no summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsChangeFocusEvent : SharedEvent
    {
        private readonly string[] _selectedRowIds;

        public HotSpotsChangeFocusEvent(string[] selectedRowIds)
        {
            _selectedRowIds = selectedRowIds;
        }

        public string[] SelectedRowIds
        {
            get { return _selectedRowIds; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
