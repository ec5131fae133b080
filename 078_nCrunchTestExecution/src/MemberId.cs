/*
 * Wraps a member's unique name as a serializable value type whose equality, ordering and hash
 * ignore letter case. The hash of the lower-cased name is cached either by the constructor or by
 * Deserialize. Only the name is written when serializing, so both paths must compute the hash the
 * same way. Equals tries a direct name match, then the cached hashes, then a culture-aware
 * case-insensitive string comparison.
 */
using System;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    [Serializable]
    public struct MemberId : IComparable<MemberId>, ISelfSerializable
    {
        /// <summary>
        /// A default-constructed MemberId has a null name and hash 0, so it is not equal to Empty,
        /// whose name is the text "(null)".
        /// </summary>
        public static MemberId Empty = new MemberId("(null)");
        private string _uniqueName;

        private int _hashCode;

        public void Deserialize(DeserializationContext context)
        {
            _uniqueName = context.Serializer.DeserializeKnownType<string>(context);

            if (_uniqueName == null)
            {
                _hashCode = 0;
                return;
            }

            // Same rule as the constructor, so a round-tripped id hashes like one built from the
            // same name.
            _hashCode = _uniqueName.ToLower().GetHashCode();
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType(context, _uniqueName);
        }

        public MemberId(string uniqueName)
        {
            _uniqueName = uniqueName;

            if (uniqueName == null)
            {
                _hashCode = 0;
                return;
            }

            _hashCode = uniqueName.ToLower().GetHashCode();
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }

        public int CompareTo(MemberId other)
        {
            // An ordinal match returns 0 early; otherwise names differing only in case, such as
            // "Foo" and "foo", also compare as 0 through the ignore-case comparison.
            if (_uniqueName == other._uniqueName)
                return 0;

            return string.Compare(_uniqueName, other._uniqueName, StringComparison.CurrentCultureIgnoreCase);
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is MemberId))
                return false;

            var f = (MemberId)obj;

            if (_uniqueName == f._uniqueName)
                return true;

            // Unequal cached hashes end the check before any string comparison.
            if (f._hashCode != _hashCode)
                return false;

            return _uniqueName.Equals(f._uniqueName, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool operator ==(MemberId objectA, MemberId objectB)
        {
            return objectA.Equals(objectB);
        }

        public static bool operator !=(MemberId objectA, MemberId objectB)
        {
            return !(objectA == objectB);
        }

        public override string ToString()
        {
            return _uniqueName;
        }
    }
}
