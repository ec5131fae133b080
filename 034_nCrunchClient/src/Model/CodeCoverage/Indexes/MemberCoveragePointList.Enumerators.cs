/*
 * Walks the coverage points of one code member line as a linked chain, starting at FirstPoint and
 * following each point's next link until it reaches null.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests where TPointType : CoveragePoint
    {
        IEnumerator<CoveragePoint> IEnumerable<CoveragePoint>.GetEnumerator()
        {
            var currentPoint = FirstPoint;
            while(currentPoint != null)
            {
                yield return currentPoint;
                currentPoint = currentPoint.NextPointForSameCodeMemberLine;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator reuses the generic walk, so both yield the same sequence.
            return ((IEnumerable<CoveragePoint>)this).GetEnumerator();
        }
    }
}
