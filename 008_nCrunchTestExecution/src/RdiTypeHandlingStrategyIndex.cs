/*
 * Collects pairs of 64-bit type id and handling strategy into a fixed-size array, writes and reads
 * that array as raw bytes, and lays the pairs out as a dictionary at a caller-supplied memory
 * address. A caller sizes the index up front and fills it with AddTypeHandlingStrategy, or
 * concatenates several indexes with MergeIndexes. GetDictionarySizeInMemory reports the bytes
 * needed for mapping, computed from the raw entry count, duplicates included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using nCrunch.Common.Serialization;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.TestExecution
{
    public class RdiTypeHandlingStrategyIndex : ISelfSerializable, IRdiTypeHandlingStrategyProvider
    {
        /// <summary>
        /// Sequential layout with Pack = 1 fixes the byte image that Serialize and Deserialize copy
        /// wholesale, so writer and reader must share this exact layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Entry
        {
            public ulong TypeId;
            public RdiTypeHandlingStrategy Strategy;
        }

        private Entry[] _entries;
        /// <summary>
        /// The next free slot. Adding more entries than the constructed capacity throws
        /// IndexOutOfRangeException.
        /// </summary>
        private int _nextIndex;

        public unsafe void Serialize(SerializationContext context)
        {
            context.Writer.Write(_entries.Length);
            if (_entries.Length > 0)
            {
                fixed (Entry* entries = _entries)
                {
                    // The count is written first, followed by length times Marshal.SizeOf(Entry)
                    // bytes taken straight from the pinned array.
                    context.Writer.Write((byte*) entries, _entries.Length*Marshal.SizeOf(typeof (Entry)));
                }
            }
        }

        public unsafe void Deserialize(DeserializationContext context)
        {
            // Reads the count written by Serialize, then fills the new array with the same number
            // of raw bytes.
            _entries = new Entry[context.Reader.ReadInt32()];
            if (_entries.Length > 0)
            {
                fixed (Entry* entries = _entries)
                {
                    context.Reader.ReadBytes((byte*) entries, _entries.Length*Marshal.SizeOf(typeof (Entry)));
                }
            }
        }

        /// <summary>
        /// Leaves _entries null until Deserialize assigns it.
        /// </summary>
        private RdiTypeHandlingStrategyIndex()
        {
        }

        public RdiTypeHandlingStrategyIndex(int totalEntries)
        {
            _entries = new Entry[totalEntries];
        }

        public void AddTypeHandlingStrategy(ulong typeId, RdiTypeHandlingStrategy strategy)
        {
            _entries[_nextIndex].TypeId = typeId;
            _entries[_nextIndex].Strategy = strategy;

            _nextIndex++;
        }

        public int GetDictionarySizeInMemory()
        {
            return RdiTypeHandlingStrategyDictionary.GetSizeInMemory(_entries.Length);
        }

        public unsafe RdiTypeHandlingStrategyDictionary MapToDictionaryInMemory(byte* memoryPosition)
        {
            // Later entries overwrite earlier ones with the same type id. For example, ids 5, 7, 5
            // yield two dictionary entries, and id 5 takes the third entry's strategy. After a
            // merge, the last index supplying an id therefore wins.
            var duplicatesCollapsedHandlingStrategies = new Dictionary<ulong, RdiTypeHandlingStrategy>(_entries.Length);

            foreach (var entry in _entries)
                duplicatesCollapsedHandlingStrategies[entry.TypeId] = entry.Strategy;

            var dictionary = new RdiTypeHandlingStrategyDictionary(memoryPosition, duplicatesCollapsedHandlingStrategies.Count);
                
            foreach(var strategy in duplicatesCollapsedHandlingStrategies)
                dictionary.AddEntry(strategy.Key, strategy.Value);

            return dictionary;
        }

        /// <summary>
        /// Copies each index's whole array in order, empty slots included. Duplicate ids are kept
        /// here and collapsed only by MapToDictionaryInMemory.
        /// </summary>
        public static RdiTypeHandlingStrategyIndex MergeIndexes(RdiTypeHandlingStrategyIndex[] indexes)
        {
            var result = new RdiTypeHandlingStrategyIndex(indexes.Sum(i => i._entries.Length));

            int resultIndex = 0;

            foreach (var index in indexes)
            {
                Array.Copy(index._entries, 0, result._entries, resultIndex, index._entries.Length);
                resultIndex += index._entries.Length;
            }

            return result;
        }
    }
}
