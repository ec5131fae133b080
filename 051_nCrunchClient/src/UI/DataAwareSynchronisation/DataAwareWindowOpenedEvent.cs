using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.DataAwareSynchronisation
{
    /// <summary>
    /// Published by a data-aware window when it is opened, keyed by the full type name of the
    /// synchroniser that feeds it.
    /// </summary>
    public class DataAwareWindowOpenedEvent : SharedEvent
    {
        private string _SynchroniserTypeName;

        public static DataAwareWindowOpenedEvent CreateForWindow(Type synchroniserType)
        {
            return new DataAwareWindowOpenedEvent { _SynchroniserTypeName = synchroniserType.FullName };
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
