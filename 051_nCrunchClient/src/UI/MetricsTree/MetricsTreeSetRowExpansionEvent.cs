/*
 * Event that carries an expand-or-collapse flag for metrics tree rows and uses that flag as its
 * summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.MetricsTree
{
    public class MetricsTreeSetRowExpansionEvent : SharedEvent
    {
        public MetricsTreeSetRowExpansionEvent(bool isExpanded)
        {
            IsExpanded = isExpanded;
        }

        public bool IsExpanded { get; private set; }
        protected override string GetEventSummary() => IsExpanded.ToString();
    }
}
