/*
 * Maps type ids to handling strategies in a fixed-capacity hash table laid out in raw memory, so
 * one side can build it and another can read it from the same bytes. The block starts with an int
 * holding the capacity, then the bucket heads, then the entries; index 0 means empty in both
 * buckets and chains, so entries start at 1. One constructor initializes a block for writing and
 * the other attaches to an existing one; lookups fall back to UseTypeName.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [DebuggerStepThrough]
    public class RdiTypeHandlingStrategyDictionary
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Entry
        {
            public int NextEntryIndex;
            public ulong TypeId;
            public RdiTypeHandlingStrategy Strategy;
        }

        private int _maxElements;
        private int _count;
        private unsafe int* _hashTable;
        private unsafe Entry* _entries;

        /// <summary>
        /// One extra slot is added for the reserved index 0; for 4 elements this is 4 + 20 + 5
        /// entry sizes.
        /// </summary>
        public static int GetSizeInMemory(int maxElements)
        {
            maxElements++;
            return 4 + 4 * maxElements + Marshal.SizeOf(typeof(Entry)) * maxElements;
        }

        /// <summary>
        /// A positive stored capacity marks a block already written by the sizing constructor.
        /// </summary>
        public static unsafe bool ExistsAtMemoryLocation(byte* memoryLocation)
        {
            return *(int*) memoryLocation > 0;
        }
        
        public unsafe RdiTypeHandlingStrategyDictionary(byte* basePosition)
        {
            _maxElements = *(int*) basePosition + 1;
            _hashTable = (int*) (basePosition + 4);
            _entries = (Entry*) (basePosition + 4 + 4 * (_maxElements - 1));
        }

        public unsafe RdiTypeHandlingStrategyDictionary(byte* basePosition, int maxElements)
        {
            _maxElements = maxElements + 1;
            *(int*)basePosition = maxElements;
            _hashTable = (int*) (basePosition + 4);
            _entries = (Entry*) (basePosition + 4 + 4 * maxElements);
            _count = 1;
        }

        /// <summary>
        /// New entries are prepended to their bucket chain; after maxElements additions the next
        /// call throws.
        /// </summary>
        public unsafe void AddEntry(ulong typeId, RdiTypeHandlingStrategy strategy)
        {
            if (_count == _maxElements)
                throw new Exception("Exceeded max number of items");

            var headEntry = getHeadEntry(typeId);

            var newEntry = _entries + _count;
            newEntry->TypeId = typeId;
            newEntry->Strategy = strategy;
            if (*headEntry > 0)
            {
                var entryIndex = *headEntry;
                newEntry->NextEntryIndex = entryIndex;
            }
            *headEntry = (int) (newEntry - _entries);
            _count++;
        }

        private unsafe int* getHeadEntry(ulong typeId)
        {
            // Buckets number maxElements plus one, so with capacity 4 a type id of 12 lands in
            // bucket 2.
            var headEntryIndex = (int) (typeId%(ulong) _maxElements);
            return _hashTable + headEntryIndex;
        }

        public unsafe RdiTypeHandlingStrategy GetHandlingStrategyForType(ulong typeId)
        {
            if (_maxElements == 0)
                return RdiTypeHandlingStrategy.UseTypeName;

            var headEntry = getHeadEntry(typeId);
            if (*headEntry == 0)
                return RdiTypeHandlingStrategy.UseTypeName;

            var entry = _entries + *headEntry;
            while (entry->TypeId != typeId)
            {
                if (entry->NextEntryIndex == 0)
                    return RdiTypeHandlingStrategy.UseTypeName;
                entry = _entries + entry->NextEntryIndex;
            }
            return entry->Strategy;
        }
    }
}
