/*
 * Walks one member's coverage points as a singly linked chain, starting at FirstPoint and
 * following NextPointForSameCodeMemberLine until it reaches null.
 */
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public partial class MemberCoveragePointList<TPointType>: CoveragePointList, IEnumerable<TPointType>, IEnumerable, IEnumerableWithRemovedTests
        where TPointType: CoveragePoint
    {
        IEnumerator<CoveragePoint> IEnumerable<CoveragePoint>.GetEnumerator()
        {
            var pointPointer = FirstPoint;

            // A list whose FirstPoint is null yields nothing.
            while (pointPointer != null)
            {
                yield return pointPointer;
                pointPointer = pointPointer.NextPointForSameCodeMemberLine;
            }
        }
    }
}
