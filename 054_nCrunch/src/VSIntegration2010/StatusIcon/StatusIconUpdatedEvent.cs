/*
 * Routed event carrying the StatusIconSpecification that StatusIconSynchroniser publishes;
 * subscribers read the icon text, status and colours from its read-only Specification property.
 */
using nCrunch.Common;

namespace nCrunch.VSIntegration2010.StatusIcon
{
    public class StatusIconUpdatedEvent : RoutedEvent
    {
        private StatusIconSpecification specification;

        public StatusIconSpecification Specification
        {
            get { return specification; }
        }

        private void SetSpecification(StatusIconSpecification value)
        {
            specification = value;
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
