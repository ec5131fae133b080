/*
 * Identifies a line within a member as an immutable pair of MemberId and line number, with the
 * hash of both parts cached at construction.
 */
namespace nCrunch.TestExecution
{
    [System.Serializable]
    public struct MemberLine
    {
        private readonly int _hashCode;

        public readonly MemberId SnapshotComponentMemberId;
        public readonly int LineNumber;

        public MemberLine(MemberId snapshotComponentMemberId, int lineNumber)
        {
            SnapshotComponentMemberId = snapshotComponentMemberId;
            LineNumber = lineNumber;

            _hashCode = SnapshotComponentMemberId.GetHashCode() ^ LineNumber.GetHashCode();
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }

        public override bool Equals(object obj)
        {
            var pair = (MemberLine) obj;
            // Member ids compare through MemberId's case-insensitive equality.
            return pair.LineNumber == LineNumber && pair.SnapshotComponentMemberId == SnapshotComponentMemberId;
        }
    }
}
