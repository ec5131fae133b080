/*
 * Shared event announcing a new sort order for a data-aware window. It is identified by the full
 * type name of the synchroniser it concerns, which Key returns. The summary is null.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.DataAwareSynchronisation
{
    public class DataAwareWindowDataSortOrderChangedEvent : SharedEvent
    {
        private string _SynchroniserTypeName;
        private DataSortDirective[] _DataSortOrder;

        public static DataAwareWindowDataSortOrderChangedEvent CreateForSynchroniser(Type synchroniserType, DataSortDirective[] dataSortOrder)
        {
            // The object initialiser sets the private name field directly because there is no
            // property for it; synchroniserType must be non-null for FullName to be read.
            return new DataAwareWindowDataSortOrderChangedEvent { _SynchroniserTypeName = synchroniserType.FullName, DataSortOrder = dataSortOrder };
        }

        public DataSortDirective[] DataSortOrder { get { return _DataSortOrder; } private set { _DataSortOrder = value; } }

        public override object Key
        {
            get { return _SynchroniserTypeName; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
