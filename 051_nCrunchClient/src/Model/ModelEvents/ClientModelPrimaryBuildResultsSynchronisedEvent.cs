/*
 * Reports that a snapshot component's primary build results were synchronised into the client
 * model, and whether that worked. Its summary is the component's unique name.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ClientModelPrimaryBuildResultsSynchronisedEvent : RoutedEvent
    {
        public ClientModelPrimaryBuildResultsSynchronisedEvent(SnapshotComponent component, bool wasSuccessful)
        {
            Component = component;
            WasSuccessful = wasSuccessful;
        }

        public SnapshotComponent Component { get; private set; }
        public bool WasSuccessful { get; private set; }

        /// <summary>
        /// Dereferences Component, so the event must be built with a non-null component before
        /// anything asks for its summary.
        /// </summary>
        protected override string GetEventSummary()
        {
            return Component.UniqueName.ToString();
        }
    }
}
