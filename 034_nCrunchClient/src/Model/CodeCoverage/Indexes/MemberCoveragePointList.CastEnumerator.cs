/*
 * Walks a chain of coverage points for one code member line, from FirstPoint through each
 * NextPointForSameCodeMemberLine link until null, and yields them typed as TPointType via LINQ
 * Cast. Any point in the chain that is not a TPointType throws InvalidCastException when the
 * enumerator reaches it.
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
            return PointsForSameCodeMemberLine().Cast<TPointType>().GetEnumerator();
        }

        private IEnumerable<CoveragePoint> PointsForSameCodeMemberLine()
        {
            for (CoveragePoint nextPoint = FirstPoint; nextPoint != null; nextPoint = nextPoint.NextPointForSameCodeMemberLine)
                yield return nextPoint;
        }

        #region IEnumeratble implementation

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The cast works because IEnumerator<T> is covariant and TPointType derives from
            // CoveragePoint.
            return (IEnumerator<CoveragePoint>) GetEnumerator();
        }

        #endregion
    }
}
