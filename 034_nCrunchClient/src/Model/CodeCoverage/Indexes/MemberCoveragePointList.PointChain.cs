/*
 * Walks a member's coverage points as a singly linked chain. It starts at FirstPoint and follows
 * NextPointForSameCodeMemberLine, yielding each point until null.
 */
using System.Collections.Generic;
using nCrunch.Common.Extensions;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public partial class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests where TPointType : CoveragePoint
    {
        private IEnumerable<CoveragePoint> EnumeratePoints()
        {
            var point = FirstPoint;
            // A null FirstPoint means an empty chain, so nothing is yielded.
            while (point != null)
            {
                yield return point;
                point = point.NextPointForSameCodeMemberLine;
            }
        }
    }
}
