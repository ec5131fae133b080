/*
 * A routed event carrying a configuration tree update: the list of all tree rows, the grid's row
 * collection and whether simplified settings are allowed, all fixed at construction.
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

        public IList<ConfigTreeRow> AllTreeRows { get; private set; }
        public TreeGridRowCollection Rows { get; private set; }
        public bool SimplifiedSettingsAllowed { get; private set; }

        /// <summary>
        /// Gives no summary text for this event.
        /// </summary>
        protected override string GetEventSummary() => null;
    }
}
