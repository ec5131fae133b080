/*
 * Shared event carrying the new on/off value of the metrics tree option for showing excluded
 * metrics; its summary is that bool as text, "True" or "False".
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.MetricsTree
{ 
    public class MetricsShowExcludedMetricsChangedEvent : SharedEvent 
    {
        private bool _NewValue;

        public MetricsShowExcludedMetricsChangedEvent(bool newValue)
        {
            NewValue = newValue;
        }

        public bool NewValue
        {
            get { return _NewValue; }
            private set { _NewValue = value; }
        }

        protected override string GetEventSummary()
        {
            return NewValue.ToString();
        }
    }
}
