/*
 * Looks up values in one hash index of the container, where each bucket is a singly linked chain
 * of Entry nodes. Every node in the chain whose key equals the requested key is yielded, so
 * duplicate keys give several results.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.Containers
{
    public partial class MultiIndexContainer<TContainedType>
    {
        private sealed class Entry
        {
            public object Key;
            public TContainedType Value;
            public Entry Next;
        }

        private IEnumerable<TContainedType> FindByKey(int indexNumber, object key)
        {
            var buckets = _indexBuckets[indexNumber];
            // An empty bucket array means nothing is indexed, and it also avoids a modulo by zero
            // below.
            if (buckets.Length == 0)
                yield break;

            // Masking the sign bit keeps the bucket index non-negative even when GetHashCode
            // returns a negative value.
            var entry = buckets[(key.GetHashCode() & int.MaxValue) % buckets.Length];
            while (entry != null)
            {
                var current = entry;
                // The next link is saved before yielding, so the walk resumes from it after the
                // caller continues.
                entry = entry.Next;

                if (current.Key.Equals(key))
                    yield return current.Value;
            }
        }
    }
}
