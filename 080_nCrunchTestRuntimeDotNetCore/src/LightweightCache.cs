/*
 * Holds a fixed number of key/value pairs in a hash table built from two arrays. Each hash slot
 * holds the position of its chain's head in the entry array, and entries link to the next one by
 * position, with 0 meaning end of chain. Stores reuse entry positions in round-robin order, so
 * once every position has been filled, the entry at the position being reused is unlinked and
 * overwritten. Stores, lookups and removals walk the chain for the key's slot under one lock.
 */
namespace nCrunch.TestRuntime.DotNetCore
{
    public class LightweightCache<TKey, TValue>
    {
        /// <summary>
        /// Indexed by hash slot. A 0 means the slot is empty, since entry position 0 is never used.
        /// </summary>
        private int[] _entryPositionsByHashSlot;
        /// <summary>
        /// One longer than the slot count, so positions 1 to cacheSize hold entries and 0 can mark
        /// the end of a chain.
        /// </summary>
        private CacheEntry[] _entries;
        private readonly object _lockHandle = new object();
        /// <summary>
        /// Next position to fill, cycling from 1 to cacheSize. With cacheSize 3, stores use
        /// positions 1, 2 and 3, then 1 again.
        /// </summary>
        private int _nextEntryPosition = 1;

        /// <summary>
        /// cacheSize must be at least 1. With 0 the slot array is empty, and the modulus in each
        /// hash calculation divides by zero.
        /// </summary>
        public LightweightCache(uint cacheSize)
        {
            _entryPositionsByHashSlot = new int[cacheSize];
            _entries = new CacheEntry[cacheSize + 1];
        }

        public void RemoveCachedValue(TKey key)
        {
            lock (_lockHandle)
            {
                // Casting to uint keeps negative hash codes in range: -1 becomes 4294967295, which
                // modulo 10 gives slot 5.
                var keyHashSlot = unchecked((uint)key.GetHashCode() % _entryPositionsByHashSlot.Length);
                var entryPositionInCache = _entryPositionsByHashSlot[keyHashSlot];

                var lastEntryPositionInCache = 0;

                while (entryPositionInCache > 0)
                {
                    var storedEntry = _entries[entryPositionInCache];

                    if (storedEntry.Key.Equals(key))
                    {
                        if (lastEntryPositionInCache > 0)
                        {
                            _entries[lastEntryPositionInCache].NextEntryPosition = storedEntry.NextEntryPosition;
                        }
                        else
                        {
                            _entryPositionsByHashSlot[keyHashSlot] = storedEntry.NextEntryPosition;
                        }

                        // Clearing Exists stops a later store that reuses this position from
                        // unlinking the entry a second time.
                        _entries[entryPositionInCache].Exists = false;
                    }

                    lastEntryPositionInCache = entryPositionInCache;
                    entryPositionInCache = storedEntry.NextEntryPosition;
                }
            }
        }

        public TValue TryGetCachedValue(TKey key)
        {
            return TryGetCachedValue(key, key.GetHashCode());
        }

        /// <summary>
        /// The supplied hash code must match the one used when the key was stored, or the search
        /// walks another slot's chain.
        /// </summary>
        public TValue TryGetCachedValue(TKey key, int keyHashCode)
        {
            var keyHashSlot = unchecked((uint)keyHashCode % _entryPositionsByHashSlot.Length);

            lock (_lockHandle)
            {
                var entryPositionInCache = _entryPositionsByHashSlot[keyHashSlot];
                while (entryPositionInCache > 0)
                {
                    var storedEntry = _entries[entryPositionInCache];

                    if (storedEntry.Key.Equals(key))
                        return storedEntry.Value;

                    entryPositionInCache = storedEntry.NextEntryPosition;
                }
            }

            // A miss returns the same result as a stored default value, so the two cannot be told
            // apart.
            return default(TValue);
        }

        public void StoreCachedValue(TKey key, TValue value)
        {
            StoreCachedValue(key, value, key.GetHashCode());
        }

        /// <summary>
        /// A key that is already present keeps its first value, and storing it again changes
        /// nothing.
        /// </summary>
        public void StoreCachedValue(TKey key, TValue value, int keyHashCode)
        {
            var keyHashSlot = unchecked((uint)keyHashCode % _entryPositionsByHashSlot.Length);

            var entryToInsert = new CacheEntry
                                    {
                                        Exists = true,
                                        Key = key,
                                        Value = value,
                                        HashSlot = (int) keyHashSlot
                                    };

            lock (_lockHandle)
            {
                // Check if the value already exists, do nothing if it does.

                var entryPositionInCache = _entryPositionsByHashSlot[keyHashSlot];
                while (entryPositionInCache > 0)
                {
                    var storedEntry = _entries[entryPositionInCache];

                    if (storedEntry.Key.Equals(key))
                    {
                        // Entry already exists, nothing to do...
                        return;
                    }

                    entryPositionInCache = storedEntry.NextEntryPosition;
                }

                // Store the entry at the beginning of the chain

                var entryPosition = _nextEntryPosition;
                var existingEntry = _entries[entryPosition];

                // Positions never filled are default structs with Exists false, so only a live
                // entry that is being evicted gets unlinked from its chain.
                if (existingEntry.Exists)
                    unlinkFromHashIndex(existingEntry);

                _nextEntryPosition++;
                if (_nextEntryPosition >= _entries.Length)
                    _nextEntryPosition = 1;

                // The new entry becomes the chain head and points at the previous head, or at 0 if
                // the slot was empty.
                entryToInsert.NextEntryPosition = _entryPositionsByHashSlot[keyHashSlot];

                _entries[entryPosition] = entryToInsert;
                _entryPositionsByHashSlot[keyHashSlot] = entryPosition;
            }
        }

        /// <summary>
        /// Finds the entry through its stored HashSlot and its key, which is unique within a chain
        /// because stores skip duplicate keys. It then bypasses the entry by pointing the slot
        /// head, or the entry before it, at its successor.
        /// </summary>
        private void unlinkFromHashIndex(CacheEntry entryToRemove)
        {
            var entryPositionInHashIndex = _entryPositionsByHashSlot[entryToRemove.HashSlot];
            var entryInHashIndex = _entries[entryPositionInHashIndex];

            if (entryInHashIndex.Key.Equals(entryToRemove.Key))
            {
                _entryPositionsByHashSlot[entryToRemove.HashSlot] = entryToRemove.NextEntryPosition;
                return;
            }

            while (entryInHashIndex.NextEntryPosition > 0)
            {
                var entryForNext = _entries[entryInHashIndex.NextEntryPosition];
                if (entryForNext.Key.Equals(entryToRemove.Key))
                {
                    _entries[entryPositionInHashIndex].NextEntryPosition = entryForNext.NextEntryPosition;
                    break;
                }

                entryPositionInHashIndex = entryInHashIndex.NextEntryPosition;
                entryInHashIndex = entryForNext;
            }
        }

        public void Clear()
        {
            // Fresh zeroed arrays drop every entry. _nextEntryPosition is kept, so filling resumes
            // from its current position.
            _entryPositionsByHashSlot = new int[_entryPositionsByHashSlot.Length];
            _entries = new CacheEntry[_entries.Length];
        }

        private struct CacheEntry
        {
            public bool Exists;
            public TKey Key;
            public TValue Value;
            public int NextEntryPosition;
            /// <summary>
            /// Kept so that eviction can find the entry's chain without needing its hash code.
            /// </summary>
            public int HashSlot;
        }
    }
}
