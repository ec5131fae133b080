#region Using Directives

using System;
using System.Linq;
using nCrunch.Common;

#endregion

namespace nCrunch.Core.Events
{
    public class ComponentsSynchronisedEvent : RoutedEvent
    {
        private readonly SnapshotComponent[] components;

        public ComponentsSynchronisedEvent(SnapshotComponent component)
        {
            this.components = new[] {component};
        }

        public ComponentsSynchronisedEvent(SnapshotComponent[] components)
        {
            // The array is kept as passed, not copied.
            this.components = components;
        }

        public SnapshotComponent[] Components
        {
            get {
                var snapshot = ServiceLocator.Get<ISnapshot>();
                // The filter runs on every read, against whatever snapshot the service locator
                // returns at that moment, so repeated reads can differ.
                return components.Where(x => x.SnapshotItem != snapshot).ToArray();
            }
        }

        protected override String GetEventSummary()
        {
            return Components.JoinAsStrings(Environment.NewLine);
        }
    }
}
