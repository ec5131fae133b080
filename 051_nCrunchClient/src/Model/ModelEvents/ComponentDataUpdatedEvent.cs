/*
 * Lists the model components that changed, appeared or were removed in one update. Each list is
 * never null, and its summary is always null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ComponentDataUpdatedEvent : RoutedEvent
    {
        public ComponentDataUpdatedEvent(ModelComponent[] changedComponents, ModelComponent[] newComponents, ModelComponent[] removedComponents)
        {
            // A null argument becomes an empty array, so receivers can loop over all three
            // properties without null checks.
            ChangedComponents = changedComponents ?? new ModelComponent[0];
            NewComponents = newComponents ?? new ModelComponent[0];
            RemovedComponents = removedComponents ?? new ModelComponent[0];
        }

        public ModelComponent[] ChangedComponents { get; private set; }

        public ModelComponent[] NewComponents { get; private set; }

        public ModelComponent[] RemovedComponents { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
