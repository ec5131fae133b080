/*
 * Collects rows with bounded memory and aims to keep the capacity rows that sort first under the
 * given directives. Rows are added freely up to capacity. Past that point the list is sorted and
 * trimmed once, and later rows are kept only if they sort before the last kept row. A full sort
 * and trim runs again whenever storage grows past the overflow size. Finalise must be called to
 * get a sorted list cut to capacity; before that, enumeration can return unsorted rows and more
 * than capacity of them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.UI.TreeGridControl
{
    public class LimitedTreeGridRowList<T>: IEnumerable<T> where T: TreeGridRow
    {
        private List<TreeGridRow> _storage;

        private readonly int _capacity;
        private readonly TreeGridRowComparer _comparer;
        private readonly int _overflowCapacity;

        public bool DataIsLimited { get; set; }

        private TreeGridRow _lowestRow;

        public LimitedTreeGridRowList(IList<DataSortDirective> dataSortDirectives, int capacity)
        {
            // The overflow size is at least 10000: a capacity of 100 gives 10000, and a capacity
            // of 8000 gives 16000.
            _overflowCapacity = System.Math.Max(capacity*2, 10000);
            _storage = new List<TreeGridRow>(_overflowCapacity);
            _comparer = new TreeGridRowComparer(dataSortDirectives);

            _capacity = capacity;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates a copy, so calling Add or Finalise during enumeration does not break the
            // loop.
            return _storage.ToList().Cast<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(T item)
        {
            // Whenever storage exceeds the overflow size it is trimmed back to capacity and the
            // cut-off row is taken again, because rows added since the last trim may sort before
            // the old cut-off.
            if (_storage.Count > _overflowCapacity)
            {
                DataIsLimited = true;
                sortAndLimit();
                _lowestRow = _storage.Last();

                if (_comparer.Compare(item, _lowestRow) < 0)
                    _storage.Add(item);
            }
            else
                if (_storage.Count > _capacity)
                {
                    // The cut-off row is set only on the first pass over capacity; until the next
                    // overflow trim, every new row is compared against that same row.
                    if (_lowestRow == null)
                    {
                        DataIsLimited = true;
                        sortAndLimit();
                        _lowestRow = _storage.Last();
                    }

                    // Only rows that sort strictly before the cut-off are kept, and a rejected row
                    // marks the data as limited.
                    if (_comparer.Compare(item, _lowestRow) < 0)
                        _storage.Add(item);
                    else
                        DataIsLimited = true;
                }
                else
                    _storage.Add(item);
        }

        private void sortAndLimit()
        {
            if ( _storage.Count > _capacity )
            {
                DataIsLimited = true;
                // Sorting first and then taking capacity rows keeps the rows that compare lowest.
                _storage = _storage.OrderBy(x => x, _comparer).Take(_capacity).ToList();
            }
            else
                _storage = _storage.OrderBy(x => x, _comparer).ToList();
        }

        public void Finalise()
        {
            sortAndLimit();
        }
    }
}
