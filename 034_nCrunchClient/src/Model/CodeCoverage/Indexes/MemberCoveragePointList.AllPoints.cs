/*
 * Yields the coverage points of one code member line lazily by walking a linked chain of points.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Client.Model.CodeMetrics;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Core.Reflection.CodeMetrics;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
	public partial class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests where TPointType : CoveragePoint
	{
		private IEnumerable<CoveragePoint> ReadAllPoints()
		{
			// The walk starts at FirstPoint and stops at the first null link, so an empty list
			// yields nothing.
			for (CoveragePoint point = FirstPoint; point != null; point = point.NextPointForSameCodeMemberLine)
				yield return point;
		}
	}
}
