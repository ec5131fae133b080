/*
 * A file path with line and character indexes. Positions order by file, then line, then character,
 * with a position lacking a file sorting first. Equality checks the cached hash and then all three
 * values. AddToHash feeds the same values into an FNV64 hash, lowercasing the path.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.Navigation
{
    [Serializable]
    public class DocumentPosition : IComparable
    {
        /// <summary>
        /// Computed on first use. It is excluded from serialization, so a deserialized position
        /// rebuilds it. Caching holds because the properties are only set in the constructor.
        /// </summary>
        [NonSerialized] private int? _hashCode = null;
                                           
        public DocumentPosition(FilePath documentFilePath, int lineIndex, int charIndex)
        {
            DocumentFilePath = documentFilePath;
            LineIndex = lineIndex;
            CharIndex = charIndex;
        }

        /// <summary>
        /// Lowercasing makes paths that differ only in letter case add the same value to the hash.
        /// A null path adds nothing, leaving only line and character.
        /// </summary>
        public void AddToHash(ref FNV64 hash)
        {
            if(DocumentFilePath != null)
                hash.AddToHash(DocumentFilePath.AbsolutePath.ToLower());
            hash.AddToHash(LineIndex);
            hash.AddToHash(CharIndex);
        }

        public FilePath DocumentFilePath { get; private set; }
        public int LineIndex { get; private set; }
        public int CharIndex { get; private set; }

        public override int GetHashCode()
        {
            if (_hashCode == null)
            {
                var hashCode = (DocumentFilePath == null) ? 0 : DocumentFilePath.GetHashCode();
                hashCode = hashCode ^ LineIndex ^ CharIndex;
                _hashCode = hashCode;
            }

            return _hashCode.Value;
        }

        /// <summary>
        /// Returns 0 for the same instance. Returns -1 when the argument is null or not a
        /// DocumentPosition, so this position sorts before it.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            var other = obj as DocumentPosition;
            if (ReferenceEquals(this, other))
                return 0;

            if (other == null)
                return -1;

            if ((DocumentFilePath != null) && (other.DocumentFilePath != null))
            {
                var fileComparison = DocumentFilePath.CompareTo(other.DocumentFilePath);
                if (fileComparison != 0)
                    return fileComparison;
            }
            else if ((DocumentFilePath != null) || (other.DocumentFilePath != null))
            {
                // A position with no file sorts before one with a file; when both lack a file, the
                // line and character decide.
                if (DocumentFilePath == null)
                    return -1;

                return 1;
            }

            var lineNumberComparison = LineIndex.CompareTo(other.LineIndex);
            if (lineNumberComparison != 0)
                return lineNumberComparison;

            var columnComparison = CharIndex.CompareTo(other.CharIndex);
            return columnComparison;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DocumentPosition;
            if (ReferenceEquals(this, other))
                return true;

            if (other == null)
                return false;

            // Different hash codes rule out equality early, before the path is compared.
            if (GetHashCode() != other.GetHashCode())
                return false;

            return (LineIndex == other.LineIndex) && (CharIndex == other.CharIndex) && (DocumentFilePath == other.DocumentFilePath);
        }

        /// <summary>
        /// Both null is equal. If only the left side is null they are not. Otherwise the instance
        /// Equals decides, and it handles a null right side.
        /// </summary>
        public static bool operator ==(DocumentPosition objectA, DocumentPosition objectB)
        {
            if (Equals(objectA, null) && Equals(objectB, null))
                return true;

            if (Equals(objectA, null))
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(DocumentPosition objectA, DocumentPosition objectB)
        {
            // The static object.Equals covers nulls and otherwise calls the override, giving the
            // same result as negating the == operator.
            return !Equals(objectA, objectB);
        }
    }
}
