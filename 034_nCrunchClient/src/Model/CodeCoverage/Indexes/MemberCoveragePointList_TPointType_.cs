/*
 * Yields coverage points lazily by walking a linked chain from FirstPoint through
 * NextPointForSameCodeMemberLine.
 */
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public partial class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerable, IEnumerableWithRemovedTests
        where TPointType : CoveragePoint
    {
        private IEnumerable<CoveragePoint> EnumeratePointsForSameCodeMemberLine()
        {
            // A null FirstPoint yields nothing; otherwise each link is followed until a null next
            // point ends the chain.
            for (CoveragePoint point = FirstPoint; point != null; point = point.NextPointForSameCodeMemberLine)
                yield return point;
        }
    }
}
