/*
 * Carries the result of one configuration tree rebuild to its subscribers: a flat list of every
 * row, the rooted row collection to display, and whether simplified settings mode is allowed.
 */
using System.Collections.Generic;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class ComponentConfigTreeUpdatedEvent : RoutedEvent
    {
        public ComponentConfigTreeUpdatedEvent(IList<ConfigTreeRow> allTreeRows, TreeGridRowCollection rows, bool simplifiedSettingsAllowed)
        {
            AllTreeRows = allTreeRows;
            Rows = rows;
            SimplifiedSettingsAllowed = simplifiedSettingsAllowed;
        }

        public IList<ConfigTreeRow> AllTreeRows { get; }
        public TreeGridRowCollection Rows { get; }
        public bool SimplifiedSettingsAllowed { get; }

        /// <summary>
        /// Gives no summary text for this event.
        /// </summary>
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
