/*
 * A HashSet whose CombineWith returns a new set holding the union of this set and another, using
 * this set's comparer and leaving both inputs unchanged.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Model.DelayedBuild
{
    public class CombinableHashSet<T> : HashSet<T>, ICombinable
    {
        public CombinableHashSet(IEnumerable<T> initialContents, IEqualityComparer<T> comparer) : base(initialContents, comparer)
        {
        }

        public CombinableHashSet(IEnumerable<T> initialContents) : base(initialContents)
        {
        }

        public CombinableHashSet(IEqualityComparer<T> comparer) : base(comparer)
        {
        }

        public CombinableHashSet()
        {
        }

        public ICombinable CombineWith(ICombinable other)
        {
            // The cast throws InvalidCastException unless the other value is a CombinableHashSet
            // of the same element type.
            var otherSet = (CombinableHashSet<T>) other;
            var result = new CombinableHashSet<T>(this, Comparer);
            foreach (var item in otherSet)
            {
                result.Add(item);
            }

            return result;
        }
    }
}
