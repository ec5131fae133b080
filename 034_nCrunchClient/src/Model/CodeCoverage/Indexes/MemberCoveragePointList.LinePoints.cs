/*
 * Walks the singly linked chain of coverage points that starts at FirstPoint and follows
 * NextPointForSameCodeMemberLine, yielding each point lazily until a null link; a null FirstPoint
 * yields nothing.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public partial class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests
        where TPointType : CoveragePoint
    {
        private IEnumerable<CoveragePoint> GetPointsForSameCodeMemberLine()
        {
            for (var point = FirstPoint; point != null; point = point.NextPointForSameCodeMemberLine)
                yield return point;
        }
    }
}
