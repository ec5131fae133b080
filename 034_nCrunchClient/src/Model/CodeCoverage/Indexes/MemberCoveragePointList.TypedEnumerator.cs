/*
 * Walks a singly linked chain of coverage points from FirstPoint through each point's
 * NextPointForSameCodeMemberLine link, and casts every point to TPointType so callers get a typed
 * sequence.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests where TPointType : CoveragePoint
    {
        public new IEnumerator<TPointType> GetEnumerator()
        {
            return EnumeratePointsOnSameCodeMemberLine().Cast<TPointType>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private IEnumerable<CoveragePoint> EnumeratePointsOnSameCodeMemberLine()
        {
            var point = FirstPoint;
            while (point != null)
            {
                yield return point;
                // The walk stops at the first null link, so a list whose FirstPoint is null yields
                // nothing.
                point = point.NextPointForSameCodeMemberLine;
            }
        }
    }
}
