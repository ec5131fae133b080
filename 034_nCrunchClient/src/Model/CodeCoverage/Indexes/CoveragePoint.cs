/*
 * Records that one test covered one line of one code member, and links each point into two doubly
 * linked chains at once: one through every point of the same test, one through every point on the
 * same member line.
 */
using System;

namespace nCrunch.Client.Model.CodeCoverage.Indexes
{
    public abstract class CoveragePoint
    {
        public readonly ModelTest Test;
        public readonly ModelCodeMember CodeMember;

        public int LineIndex;

        public CoveragePoint NextPointForSameTest;
        public CoveragePoint PreviousPointForSameTest;

        public CoveragePoint NextPointForSameCodeMemberLine;
        public CoveragePoint PreviousPointForSameCodeMemberLine;

        protected CoveragePoint(ModelTest test, ModelCodeMember codeMember, int lineIndex)
        {
            Test = test;
            CodeMember = codeMember;
            LineIndex = lineIndex;
        }

        public static int CompareExistingPointToCurrentNewPoint(CoveragePoint existingPoint, ICoveragePointIterator newPointIterator)
        {
            if (existingPoint == null) return -1;

            if ((object)existingPoint.CodeMember != (object)newPointIterator.CurrentCodeMember)
                return newPointIterator.CurrentCodeMember.Id.CompareTo(existingPoint.CodeMember.Id);

            return newPointIterator.CurrentLineIndex - existingPoint.LineIndex;
        }

        /// <summary>
        /// Any use as a hash key throws.
        /// </summary>
        public override int GetHashCode()
        {
            throw new NotSupportedException();
        }
    }
}
