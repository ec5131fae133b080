using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    /// <summary>
    /// Requests that every row be expanded or collapsed on the next refresh.
    /// </summary>
    public class MetricsTreeSetRowExpansionEvent : RoutedEvent
    {
        public bool IsExpanded { get; private set; }

        protected override string GetEventSummary() { return IsExpanded.ToString(); }
    }
}
