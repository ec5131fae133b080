/*
 * Orders rows by each sort directive in turn and appends Id ascending as the last tie-breaker.
 * Rows therefore compare equal only when every directive and their Ids all tie, which is what the
 * binary searches in TreeGridRowCollection rely on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace nCrunch.Client.UI.TreeGridControl {
    public class TreeGridRowComparer : IComparer<TreeGridRow> {
        readonly DataSortDirective _idSortDirective = new DataSortDirective(typeof(TreeGridRow).GetProperty(nameof(TreeGridRow.Id)), SortOrder.Ascending);
        private readonly IList<DataSortDirective> _sortDirectives;

        public TreeGridRowComparer(IList<DataSortDirective> sortDirectives) {
            // Copies the directives so that appending the Id directive leaves the caller's list
            // unchanged.
            _sortDirectives = sortDirectives.ToList();
            _sortDirectives.Add(_idSortDirective);
        }

        public int Compare(TreeGridRow x, TreeGridRow y) {
            for (int i = 0; i < _sortDirectives.Count; i++) {
                var result = _sortDirectives[i].Compare(x, y);
                if (result != 0) {
                    return result;
                }
            }
            return 0;
        }
    }
}
