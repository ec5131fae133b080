/*
 * Carries one or more snapshot components as a routed event; both constructors end with an array,
 * which Components exposes and the event summary is built from.
 */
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
            // Wrapping the single component in a one-element array lets Components and the summary
            // treat both constructors alike.
            this.components = new[] {component};
        }

        public ComponentsSynchronisedEvent(SnapshotComponent[] components)
        {
            // The caller's array is stored as given, not copied, so later changes to it show
            // through Components.
            this.components = components;
        }

        public SnapshotComponent[] Components
        {
            get {
                // Every read returns the same array as held, so repeated reads agree.
                return components;
            }
        }

        protected override String GetEventSummary()
        {
            return Components.JoinAsStrings(Environment.NewLine);
        }
    }
}
