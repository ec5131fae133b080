/*
 * Finds the index of one row, matched by reference, in a list sorted with the given comparer, or
 * returns -1 if it is not there. It narrows the range [rangeStart, listCount) by comparing the
 * middle row with the target. Once one row is left, it also checks the row just before it.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace nCrunch.Client.UI.TreeGridControl
{
    public static class TreeGridBinarySearchHelper
    {
        public static int FindRowInSortedList( [NotNull] IList<TreeGridRow> list, [NotNull] TreeGridRow rowToFind, [NotNull] TreeGridRowComparer comparer )
        {
            var listCount = list.Count;
            var rangeStart = 0;
            while ( true )
            {
                if ( rangeStart == listCount )
                    return -1;

                // With 5 rows the first candidate is 0 + 5/2 = 2. If that row sorts before the
                // target, the range becomes [2, 5) and still includes the candidate; otherwise it
                // becomes [0, 2).
                var distanceBetweenEnds = listCount - rangeStart;
                var candidateIndex = rangeStart + distanceBetweenEnds / 2;
                var row = list[candidateIndex];

                if ( row == rowToFind )
                    return candidateIndex;

                // The range is one row wide at this point, so the search ends after also checking
                // the row at the index before it.
                if ( rangeStart == listCount - 1 )
                {
                    candidateIndex--;
                    return candidateIndex >= 0 && list[candidateIndex] == rowToFind ? candidateIndex : -1;
                }

                var match = comparer.Compare( row, rowToFind ) < 0;
                if ( match )
                    rangeStart = candidateIndex;
                else
                    listCount = candidateIndex;
            }
        }
    }
}
