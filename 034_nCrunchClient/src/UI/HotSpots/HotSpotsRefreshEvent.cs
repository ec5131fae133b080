/*
 * A shared event carrying the result of a hot spots refresh: the rows to show, a separate solution
 * row collection, whether the data was limited, the total row count, and whether another refresh
 * is still needed. Every field is readonly and set only in the constructor, and GetEventSummary
 * returns null.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsRefreshEvent : SharedEvent
    {
        private readonly int _totalNumberOfRows;
        private readonly bool _dataIsLimited;
        private readonly TreeGridRowCollection _solutionRowCollection;
        private readonly TreeGridRowCollection _rows;
        private readonly bool _stillRequiresRefresh;

        /// <summary>
        /// stillRequiresRefresh defaults to true, so any caller that omits it reports that another
        /// refresh is still needed.
        /// </summary>
        public HotSpotsRefreshEvent(TreeGridRowCollection rows, TreeGridRowCollection solutionRowCollection, bool dataIsLimited, int totalNumberOfRows, bool stillRequiresRefresh = true)
        {
            _totalNumberOfRows = totalNumberOfRows;
            _dataIsLimited = dataIsLimited;
            _solutionRowCollection = solutionRowCollection;
            _rows = rows;
            _stillRequiresRefresh = stillRequiresRefresh;
        }

        public int TotalNumberOfRows
        {
            get { return _totalNumberOfRows; }
        }

        public bool DataIsLimited
        {
            get { return _dataIsLimited; }
        }

        public TreeGridRowCollection SolutionRows
        {
            get { return _solutionRowCollection; }
        }

        public TreeGridRowCollection Rows
        {
            get { return _rows; }
        }

        public bool StillRequiresRefresh
        {
            get { return _stillRequiresRefresh; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
