/*
 * Parses the string once in the constructor into numeric parts and a pre-release label that are
 * never changed afterwards. Ordering, equality and hashing all use those parts, not the original
 * text. So "1.0" and "1.0.0" are equal even though ToString returns the two texts unchanged.
 */
using System;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A version such as "2.1.3-beta1": numeric major, minor and patch parts (missing or unparsable
    /// parts count as 0) and an optional pre-release label after the first '-'. Versions compare
    /// by their numbers, and a pre-release sorts before the release of the same numbers.
    /// </summary>
    [Serializable]
    public class SemanticVersion : IComparable<SemanticVersion>, IComparable
    {
        public SemanticVersion(string version)
        {
            // A null version becomes empty text, which parses as 0.0.0 with no pre-release.
            Text = version ?? string.Empty;

            var numbers = Text;
            // Only the first dash splits, so "1.2-beta-2" gives PreRelease "beta-2" and numbers
            // "1.2".
            var dashIndex = numbers.IndexOf('-');
            if (dashIndex >= 0)
            {
                // A trailing dash, as in "1.0-", gives an empty PreRelease rather than null, so it
                // still sorts before plain "1.0".
                PreRelease = numbers.Substring(dashIndex + 1);
                numbers = numbers.Substring(0, dashIndex);
            }

            var parts = numbers.Split('.');
            Major = parsePart(parts, 0);
            Minor = parsePart(parts, 1);
            Patch = parsePart(parts, 2);
        }

        public string Text { get; private set; }
        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Patch { get; private set; }
        public string PreRelease { get; private set; }

        private static int parsePart(string[] parts, int index)
        {
            int value;
            // "1.x.3" gives Minor 0, and "2" gives Minor and Patch 0, because the index is past
            // the end.
            return index < parts.Length && int.TryParse(parts[index], out value) ? value : 0;
        }

        public int CompareTo(SemanticVersion other)
        {
            // Null sorts below every version.
            if (other == null)
                return 1;

            var result = Major.CompareTo(other.Major);
            if (result == 0)
                result = Minor.CompareTo(other.Minor);
            if (result == 0)
                result = Patch.CompareTo(other.Patch);
            if (result != 0)
                return result;

            if (PreRelease == null)
                return other.PreRelease == null ? 0 : 1;
            if (other.PreRelease == null)
                return -1;

            // The comparison is ordinal, so "beta10" sorts before "beta2": the character '1' is
            // less than '2'.
            return string.CompareOrdinal(PreRelease, other.PreRelease);
        }

        public int CompareTo(object obj)
        {
            // An object that is not a SemanticVersion becomes null here, so this returns 1.
            return CompareTo(obj as SemanticVersion);
        }

        public override bool Equals(object obj)
        {
            // Equal compare results mean equal parts, which the hash below is built from, so equal
            // versions hash alike.
            return CompareTo(obj as SemanticVersion) == 0;
        }

        public override int GetHashCode()
        {
            return Major ^ (Minor << 8) ^ (Patch << 16) ^ (PreRelease?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
