/*
 * Lists a member's coverage points lazily by walking a linked chain from FirstPoint along each
 * point's NextPointForSameCodeMemberLine until it reaches null.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Client.UI.MainWindowModel.FileDisplay.CodeExplorer;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public partial class MemberCoveragePointList<TPointType> : CoveragePointList, IEnumerable<TPointType>, IEnumerableWithRemovedTests where TPointType : CoveragePoint
    {
        public MemberCoveragePointList(UICodeExplorerMethodSourceMember parent)
            : base(parent)
        {
        }

        #region IEnumerable<TPointType> Members

// ReSharper disable PossibleInterfaceMemberAmbiguity
        IEnumerator<CoveragePoint> IEnumerable<CoveragePoint>.GetEnumerator()
// ReSharper restore PossibleInterfaceMemberAmbiguity
        {
	        var current = FirstPoint;
	        // A null FirstPoint yields an empty sequence.
	        while (current != null)
	        {
	            yield return current;
	            current = current.NextPointForSameCodeMemberLine;
	        }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator reuses the CoveragePoint chain walk.
            return ((IEnumerable<CoveragePoint>) this).GetEnumerator();
        }

        #endregion
    }
}
