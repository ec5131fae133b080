/*
 * Binary searches over a TreeGridRow list that is already sorted by a TreeGridRowComparer. One
 * search finds where a new row goes, and the other finds an existing row's index.
 */
using System.Collections.Generic;

namespace nCrunch.Client.UI.TreeGridControl
{
    public static class BinarySearchHelper
    {
        /// <summary>
        /// Returns the slot after every row that compares less than or equal, so equal rows are
        /// added after existing ones. For [1,2,2,3] and 2, the bounds go from 0..4 to 2..4 to 2..3,
        /// and the result is 3. An empty list gives 0.
        /// </summary>
        public static int FindInsertSlotInSortedList(IList<TreeGridRow> list, TreeGridRow rowToInsert, TreeGridRowComparer comparer)
        {
            var upperBound = list.Count;
            var lowerBound = 0;

            while (true)
            {
                if (lowerBound == upperBound)
                    return lowerBound;

                if (lowerBound == upperBound - 1)
                {
                    if (comparer.Compare(list[lowerBound], rowToInsert) > 0)
                        return lowerBound;

                    return upperBound;
                }

                var index = lowerBound + (upperBound - lowerBound) / 2;
                var rowFromList = list[index];

                if (comparer.Compare(rowFromList, rowToInsert) <= 0)
                    lowerBound = index;
                else
                    upperBound = index;
            }
        }

        /// <summary>
        /// Compares with == and uses the comparer only to narrow the range. When one slot is left
        /// it also tests the slot before it. Gives -1 when the row is not found, including for an
        /// empty list.
        /// </summary>
        public static int FindRowInSortedList(IList<TreeGridRow> list, TreeGridRow rowToFind, TreeGridRowComparer comparer)
        {
            var upperBound = list.Count;
            var lowerBound = 0;

            while (true)
            {
                if (lowerBound == upperBound)
                    return -1;

                var index = lowerBound + (upperBound - lowerBound) / 2;
                var rowFromList = list[index];

                if (rowFromList == rowToFind)
                    return index;

                if (lowerBound == upperBound - 1)
                {
                    index--;

                    if (index >= 0 && list[index] == rowToFind)
                        return index;

                    return -1;
                }

                if (comparer.Compare(rowFromList, rowToFind) < 0)
                    lowerBound = index;
                else
                    upperBound = index;
            }
        }
    }
}
