/*
 * Shared event carrying the new on/off value of the metrics tree option for showing test projects;
 * its summary is the bool as "True" or "False".
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.MetricsTree
{ 
    public class MetricsShowTestProjectsChangedEvent : SharedEvent 
    {
        private bool _NewValue;

        public MetricsShowTestProjectsChangedEvent(bool newValue)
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
