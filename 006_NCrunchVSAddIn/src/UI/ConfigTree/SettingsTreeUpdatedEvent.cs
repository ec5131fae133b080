/*
 * Routed event that publishes the rebuilt settings tree rows together with whether simple settings
 * mode is allowed; it gives no summary text.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingsTreeUpdatedEvent : RoutedEvent
    {
        public SettingsTreeUpdatedEvent(TreeGridRowCollection rows, bool simplifiedSettingsAllowed)
        {
            Rows = rows;
            SimplifiedSettingsAllowed = simplifiedSettingsAllowed;
        }

        public TreeGridRowCollection Rows { get; }

        public bool SimplifiedSettingsAllowed { get; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
