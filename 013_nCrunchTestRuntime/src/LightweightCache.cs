/*
 * Thread-safe, fixed-capacity key/value cache built from a bucket index and a circular entry
 * array. Each hash slot holds the 1-based position of the newest entry in its chain, and each
 * entry links to an older one through NextEntryPosition, with 0 ending a chain. Stores take the
 * next position round-robin, so once the array has filled, the oldest position is first unlinked
 * from its own chain and then overwritten. Lookups, stores and removals walk a chain under one
 * lock, and a missing key yields default(TValue).
 */
using System;

namespace nCrunch.TestRuntime
{
    public class LightweightCache<TKey, TValue>
    {
        /// <summary>
        /// Maps a bucket number to the entry position at the head of its chain; 0 means the bucket
        /// is empty.
        /// </summary>
        private int[] _entryPositionsByHashSlot;
        private CacheEntry[] _entries;
        private readonly object _lockHandle = new object();
        /// <summary>
        /// Round-robin cursor for the next store; it wraps from the last position back to 1.
        /// </summary>
        private int _nextEntryPosition = 1;

        public LightweightCache(uint cacheSize)
        {
            _entryPositionsByHashSlot = new int[cacheSize];
            // One extra element because position 0 is reserved as the end-of-chain marker, so
            // usable positions run from 1 to cacheSize.
            _entries = new CacheEntry[cacheSize + 1];
        }

        public void RemoveCachedValue(TKey key)
        {
            lock (_lockHandle)
            {
                // Masking with 0xFFFFFFFFL widens to long and drops the sign, so the modulo is
                // never negative: a hash of -1 becomes 4294967295, which gives bucket 5 with 10
                // slots.
                var hash = (key.GetHashCode() & 0xFFFFFFFFL) % _entryPositionsByHashSlot.Length;
                var entryPosition = _entryPositionsByHashSlot[hash];

                int lastEntryPosition = 0;

                while (entryPosition > 0)
                {
                    var entry = _entries[entryPosition];
                    if (entry.Key.Equals(key))
                    {
                        // Splices the entry out by pointing either its predecessor or the bucket
                        // head at its successor.
                        if (lastEntryPosition > 0)
                            _entries[lastEntryPosition].NextEntryPosition = entry.NextEntryPosition;
                        else
                            _entryPositionsByHashSlot[hash] = entry.NextEntryPosition;
                        // Clearing Exists stops StoreCachedValue from unlinking this position
                        // again when the round-robin cursor reaches it.
                        _entries[entryPosition].Exists = false;
                    }

                    lastEntryPosition = entryPosition;
                    entryPosition = entry.NextEntryPosition;
                }
            }
        }

        public TValue TryGetCachedValue(TKey key)
        {
            return TryGetCachedValue(key, key.GetHashCode());
        }

        /// <summary>
        /// A precomputed hash must match the one used when the key was stored, or the search starts
        /// in the wrong bucket.
        /// </summary>
        public TValue TryGetCachedValue(TKey key, int keyHashCode)
        {
            lock (_lockHandle)
            {
                var slot = (keyHashCode & 0xFFFFFFFFL) % _entryPositionsByHashSlot.Length;
                var entryPosition = _entryPositionsByHashSlot[slot];
                CacheEntry entry;

                while (entryPosition > 0)
                {
                    entry = _entries[entryPosition];
                    if (entry.Key.Equals(key))
                        return entry.Value;

                    entryPosition = entry.NextEntryPosition;
                }
            }

            return default(TValue);
        }

        public void StoreCachedValue(TKey key, TValue value)
        {
            StoreCachedValue(key, value, key.GetHashCode());
        }

        public void StoreCachedValue(TKey key, TValue value, int keyHashCode)
        {
            // The bucket and the new entry are computed outside the lock because they touch no
            // shared state.
            var slot = (keyHashCode & 0xFFFFFFFFL) % _entryPositionsByHashSlot.Length;
            var entry = new CacheEntry
            {
                Exists = true,
                Key = key,
                Value = value,
                HashSlot = (int) slot
            };

            lock (_lockHandle)
            {
                var entryPosition = _entryPositionsByHashSlot[slot];

                while (entryPosition > 0)
                {
                    var entryInCache = _entries[entryPosition];
                    // An existing key keeps its old value, so a store never replaces a value that
                    // is already cached.
                    if (entryInCache.Key.Equals(key))
                        return;

                    entryPosition = entryInCache.NextEntryPosition;
                }

                var nextSlot = _nextEntryPosition;

                // The reused position may still hold a live entry from an earlier lap, and it has
                // to leave its chain before being overwritten, or that chain would lead into an
                // entry with a different key.
                var oldEntry = _entries[nextSlot];
                if (oldEntry.Exists)
                    unlinkFromHashIndex(oldEntry);

                _nextEntryPosition++;
                if (_nextEntryPosition >= _entries.Length)
                    _nextEntryPosition = 1;

                // The new entry becomes the head of its bucket and points at the previous head.
                entry.NextEntryPosition = _entryPositionsByHashSlot[slot];

                _entries[nextSlot] = entry;
                _entryPositionsByHashSlot[slot] = nextSlot;
            }
        }

        /// <summary>
        /// Walks the chain recorded in HashSlot from its head, matching by key, and repoints
        /// whichever link referred to the entry: the bucket head if the entry is first, otherwise
        /// its predecessor's NextEntryPosition.
        /// </summary>
        private void unlinkFromHashIndex(CacheEntry entryToRemove)
        {
            var lastPosition = _entryPositionsByHashSlot[entryToRemove.HashSlot];
            var lastEntry = _entries[lastPosition];

            if (lastEntry.Key.Equals(entryToRemove.Key))
            {
                _entryPositionsByHashSlot[entryToRemove.HashSlot] = entryToRemove.NextEntryPosition;
                return;
            }

            while (lastEntry.NextEntryPosition > 0)
            {
                var nextEntry = _entries[lastEntry.NextEntryPosition];
                if (nextEntry.Key.Equals(entryToRemove.Key))
                {
                    _entries[lastPosition].NextEntryPosition = nextEntry.NextEntryPosition;
                    return;
                }
                lastPosition = lastEntry.NextEntryPosition;
                lastEntry = nextEntry;
            }
        }

        /// <summary>
        /// Replaces both arrays with empty ones of the same size; the round-robin cursor is left
        /// where it was.
        /// </summary>
        public void Clear()
        {
            _entryPositionsByHashSlot = new int[_entryPositionsByHashSlot.Length];
            _entries = new CacheEntry[_entries.Length];
        }

        /// <summary>
        /// Exists marks a live position, and HashSlot lets eviction find the chain to unlink from
        /// without rehashing the key.
        /// </summary>
        private struct CacheEntry
        {
            public bool Exists;
            public TKey Key;
            public TValue Value;
            public int NextEntryPosition;
            public int HashSlot;
        }
    }
}
