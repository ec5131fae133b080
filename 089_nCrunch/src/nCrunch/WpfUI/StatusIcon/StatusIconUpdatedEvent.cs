/*
 * Routed event that carries a status icon specification to subscribers through its Specification
 * property; it supplies no event summary text.
 */
using nCrunch.Common;

namespace nCrunch.WpfUI.StatusIcon
{
    public class StatusIconUpdatedEvent : RoutedEvent
    {
        private StatusIconSpecification specification;

        public StatusIconSpecification Specification
        {
            get { return specification; }
        }
        private void Init(StatusIconSpecification specification)
        {
            this.specification = specification;
        }
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
