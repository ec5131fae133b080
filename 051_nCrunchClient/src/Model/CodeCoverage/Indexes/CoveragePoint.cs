/*
 * Defines a coverage point that sits in two doubly linked chains at once, one for its test and one
 * for its member line, plus the ordering used when merging new coverage into existing chains.
 */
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
            if (existingPoint == null)
            {
                return -1;
            }

            if (existingPoint.CodeMember != newPointIterator.CurrentCodeMember)
            {
                return newPointIterator.CurrentCodeMember.Id.CompareTo(existingPoint.CodeMember.Id);
            }

            return newPointIterator.CurrentLineIndex - existingPoint.LineIndex;
        }

        /// <summary>
        /// Throwing here means points cannot serve as keys in hashed collections.
        /// </summary>
        public override int GetHashCode()
        {
            throw new System.NotSupportedException();
        }
    }
}
