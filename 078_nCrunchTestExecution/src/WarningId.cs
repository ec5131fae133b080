/*
 * Gives a warning a value identity based on one string, with equality, hashing and ordering all
 * reading that string.
 */
using System;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class WarningId : IComparable<WarningId>, IComparable
    {
        private readonly string _id;

        private WarningId()
        {
        }

        public WarningId(string id)
        {
            _id = id;
        }

        /// <summary>
        /// The order is reversed because the other id is compared against this one: for this "a"
        /// and other "b" the result is positive, so ids sort descending. A null other returns -1,
        /// which places this first.
        /// </summary>
        public int CompareTo(WarningId other)
        {
            if (other == null)
            {
                return -1;
            }

            return other._id.CompareTo(_id);
        }

        #region IComparable Members

        /// <summary>
        /// Untyped callers get the same reversed comparison, and a null or non-WarningId argument
        /// yields -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return -1;

            if (!(obj is WarningId))
                return -1;

            return ((WarningId) obj)._id.CompareTo(_id);
        }

        #endregion

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (!(obj is WarningId))
                return false;

            return ((WarningId) obj)._id == _id;
        }

        public bool Equals(WarningId other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Equals(other._id, _id);
        }

        /// <summary>
        /// ReferenceEquals does the null checks because using == here would call this operator
        /// again.
        /// </summary>
        public static bool operator ==(WarningId objectA, WarningId objectB)
        {
            if (ReferenceEquals(objectA, null))
            {
                return ReferenceEquals(objectB, null);
            }

            if (ReferenceEquals(objectB, null))
            {
                return false;
            }

            return objectA.Equals(objectB);
        }

        public static bool operator !=(WarningId objectA, WarningId objectB)
        {
            return !(objectA == objectB);
        }

        public override int GetHashCode()
        {
            // A null id hashes to 0, so two id-less instances, which Equals treats as equal, land
            // in the same bucket.
            if (_id == null)
            {
                return 0;
            }

            return _id.GetHashCode();
        }

        public override string ToString()
        {
            return _id;
        }
    }
}
