using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
    /// <summary>
    /// Groups items under a row index key (for example the generic parameters of each TypeDef row).
    /// Keys are hashed into a fixed number of buckets, and the entries of a bucket are chained in
    /// the order they were added, so items of one key come back in table order. Each item carries a
    /// hash, so all items of a key can be hashed together for change detection.
    /// </summary>
    public class CilChainedHashedIndex<TItemType>
    {
        private struct Entry
        {
            public uint Key;
            public TItemType Item;
            public ulong Hash;
            public int Next;
        }

        private readonly int[] _firstEntryByBucket;
        private readonly int[] _lastEntryByBucket;
        private readonly List<Entry> _entries = new List<Entry>();

        public CilChainedHashedIndex(uint expectedNumberOfKeys)
        {
            var bucketCount = (int) (expectedNumberOfKeys > 0 ? expectedNumberOfKeys : 1);
            _firstEntryByBucket = new int[bucketCount];
            _lastEntryByBucket = new int[bucketCount];

            for (var i = 0; i < bucketCount; i++)
                _firstEntryByBucket[i] = _lastEntryByBucket[i] = -1;
        }

        private int getBucket(uint key)
        {
            return (int) (key % (uint) _firstEntryByBucket.Length);
        }

        public void AddIndexEntry(uint key, TItemType item, ulong hash)
        {
            var bucket = getBucket(key);
            var entryIndex = _entries.Count;
            _entries.Add(new Entry {Key = key, Item = item, Hash = hash, Next = -1});

            var lastEntryIndex = _lastEntryByBucket[bucket];
            if (lastEntryIndex < 0)
                _firstEntryByBucket[bucket] = entryIndex;
            else
            {
                var lastEntry = _entries[lastEntryIndex];
                lastEntry.Next = entryIndex;
                _entries[lastEntryIndex] = lastEntry;
            }

            _lastEntryByBucket[bucket] = entryIndex;
        }

        public CilChainedHashedIndexEnumerable<TItemType> GetItems(uint key)
        {
            return new CilChainedHashedIndexEnumerable<TItemType>(this, key);
        }

        public bool HasItems(uint key)
        {
            return findNextEntry(_firstEntryByBucket[getBucket(key)], key) >= 0;
        }

        /// <summary>
        /// Combines the item hashes of the key in order; a key without items gives the FNV seed.
        /// </summary>
        public ulong GetHashOfAllItemsForKey(uint key)
        {
            var hash = new FNV64(2166136261ul);

            for (var entryIndex = findNextEntry(_firstEntryByBucket[getBucket(key)], key); entryIndex >= 0; entryIndex = findNextEntry(_entries[entryIndex].Next, key))
                hash.AddToHash(_entries[entryIndex].Hash);

            return hash.Value;
        }

        internal int GetFirstEntry(uint key)
        {
            return findNextEntry(_firstEntryByBucket[getBucket(key)], key);
        }

        internal int GetNextEntry(int entryIndex, uint key)
        {
            return findNextEntry(_entries[entryIndex].Next, key);
        }

        internal TItemType GetItem(int entryIndex)
        {
            return _entries[entryIndex].Item;
        }

        /// <summary>
        /// Other keys can share a bucket, so the chain is followed until an entry of this key.
        /// </summary>
        private int findNextEntry(int entryIndex, uint key)
        {
            while (entryIndex >= 0 && _entries[entryIndex].Key != key)
                entryIndex = _entries[entryIndex].Next;

            return entryIndex;
        }
    }
}
