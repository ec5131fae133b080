using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Common.Containers
{
    /// <summary>
    /// One way of looking up items in a MultiIndexContainer: the key an item is filed under.
    /// </summary>
    public class ContainedIndex<TContainedType>
    {
        private readonly Func<TContainedType, object> _keySelector;

        public ContainedIndex(Func<TContainedType, object> keySelector)
        {
            _keySelector = keySelector;
        }

        public object GetKey(TContainedType item)
        {
            return _keySelector(item);
        }
    }

    /// <summary>
    /// Holds items filed under several keys at once, one per index given to the constructor, so
    /// items can be found by any of them. Each index is a hash table of entry chains; an item whose
    /// key is null is not filed in that index. Not thread safe.
    /// </summary>
    public partial class MultiIndexContainer<TContainedType>
    {
        private const int InitialBucketCount = 31;

        private readonly ContainedIndex<TContainedType>[] _indexes;
        private readonly Entry[][] _indexBuckets;
        private int _count;

        public MultiIndexContainer(params ContainedIndex<TContainedType>[] indexes)
        {
            _indexes = indexes;
            _indexBuckets = indexes.Select(i => new Entry[InitialBucketCount]).ToArray();
        }

        public int Count
        {
            get { return _count; }
        }

        public void Add(TContainedType item)
        {
            if (_count >= _indexBuckets[0].Length * 2)
                resize(_indexBuckets[0].Length * 2 + 1);

            for (var i = 0; i < _indexes.Length; i++)
            {
                var key = _indexes[i].GetKey(item);
                if (key != null)
                    addEntry(_indexBuckets[i], new Entry { Key = key, Value = item });
            }

            _count++;
        }

        /// <summary>
        /// Removes the item from every index; returns false when it was not held.
        /// </summary>
        public bool Remove(TContainedType item)
        {
            var removed = false;

            for (var i = 0; i < _indexes.Length; i++)
            {
                var key = _indexes[i].GetKey(item);
                if (key != null && removeEntry(_indexBuckets[i], key, item))
                    removed = true;
            }

            if (removed)
                _count--;

            return removed;
        }

        public void RemoveAll(IEnumerable<TContainedType> items)
        {
            foreach (var item in items)
                Remove(item);
        }

        /// <summary>
        /// The items filed under the key in the given index, in no particular order.
        /// </summary>
        public IEnumerable<TContainedType> GetByKey(int indexNumber, object key)
        {
            if (key == null)
                return Enumerable.Empty<TContainedType>();

            return FindByKey(indexNumber, key);
        }

        private static void addEntry(Entry[] buckets, Entry entry)
        {
            var bucket = (entry.Key.GetHashCode() & int.MaxValue) % buckets.Length;
            entry.Next = buckets[bucket];
            buckets[bucket] = entry;
        }

        private static bool removeEntry(Entry[] buckets, object key, TContainedType item)
        {
            var bucket = (key.GetHashCode() & int.MaxValue) % buckets.Length;
            Entry previous = null;

            for (var entry = buckets[bucket]; entry != null; previous = entry, entry = entry.Next)
            {
                if (!entry.Key.Equals(key) || !EqualityComparer<TContainedType>.Default.Equals(entry.Value, item))
                    continue;

                if (previous == null)
                    buckets[bucket] = entry.Next;
                else
                    previous.Next = entry.Next;

                return true;
            }

            return false;
        }

        private void resize(int bucketCount)
        {
            for (var i = 0; i < _indexBuckets.Length; i++)
            {
                var oldBuckets = _indexBuckets[i];
                var newBuckets = new Entry[bucketCount];

                foreach (var chain in oldBuckets)
                {
                    for (var entry = chain; entry != null;)
                    {
                        var next = entry.Next;
                        addEntry(newBuckets, entry);
                        entry = next;
                    }
                }

                _indexBuckets[i] = newBuckets;
            }
        }
    }
}
