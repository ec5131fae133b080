using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.DataAwareSynchronisation
{
    /// <summary>
    /// Published by a data-aware window when it is closed, keyed by the full type name of the
    /// synchroniser that feeds it.
    /// </summary>
    public class DataAwareWindowClosedEvent : SharedEvent
    {
        private string _SynchroniserTypeName;

        public static DataAwareWindowClosedEvent CreateForWindow(Type synchroniserType)
        {
            return new DataAwareWindowClosedEvent { _SynchroniserTypeName = synchroniserType.FullName };
        }

        public new string Key
        {
            get { return _SynchroniserTypeName; }
        }

        protected override string GetEventSummary()
        {
            return _SynchroniserTypeName;
        }
    }
}
