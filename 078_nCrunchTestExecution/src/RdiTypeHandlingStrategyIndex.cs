/*
 * Collects pairs of type id and handling strategy in a fixed-size array and moves them between
 * processes as raw bytes. It also builds an RdiTypeHandlingStrategyDictionary from them at a given
 * memory address. Entries are added in order up to the capacity given to the constructor, and
 * MergeIndexes concatenates several indexes into one. When mapped, duplicate type ids collapse so
 * the entry furthest along the array wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using nCrunch.Common.Serialization;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.TestExecution
{
    public class RdiTypeHandlingStrategyIndex : ISelfSerializable, IRdiTypeHandlingStrategyProvider
    {
        private Entry[] _entries;
        private int _nextIndex;

        private RdiTypeHandlingStrategyIndex(){}

        public RdiTypeHandlingStrategyIndex(int totalEntries)
        {
            _entries = new Entry[totalEntries];
        }

        public unsafe void Serialize(SerializationContext context)
        {
            context.Writer.Write(_entries.Length);

            if (_entries.Length == 0)
                return;

            fixed (Entry* entryPointer = _entries)
            {
                // Writes the count and then the array's memory as bytes, so the reader must use
                // the same Entry layout; Pack = 1 leaves no padding between fields.
                context.Writer.Write((byte*)entryPointer, _entries.Length * Marshal.SizeOf(typeof(Entry)));
            }
        }

        public unsafe void Deserialize(DeserializationContext context)
        {
            _entries = new Entry[context.Reader.ReadInt32()];

            if (_entries.Length == 0)
                return;

            fixed (Entry* entryPointer = _entries)
            {
                // Fills the freshly sized array straight from the stream, using the same byte
                // count as Serialize.
                context.Reader.ReadBytes((byte*)entryPointer, _entries.Length * Marshal.SizeOf(typeof(Entry)));
            }
        }

        public void AddTypeHandlingStrategy(ulong typeId, RdiTypeHandlingStrategy strategy)
        {
            // Slots fill in call order; more calls than the constructor's capacity throw
            // IndexOutOfRangeException.
            _entries[_nextIndex].TypeId = typeId;
            _entries[_nextIndex].Strategy = strategy;
            _nextIndex++;
        }

        public int GetDictionarySizeInMemory()
        {
            // Based on the full array length, which is never less than the distinct count passed
            // to the dictionary below.
            return RdiTypeHandlingStrategyDictionary.GetSizeInMemory(_entries.Length);
        }

        public unsafe RdiTypeHandlingStrategyDictionary MapToDictionaryInMemory(byte* memoryPosition)
        {
            var dictionary = new Dictionary<ulong, RdiTypeHandlingStrategy>(_entries.Length);

            for (var x = 0; x < _entries.Length; x++)
            {
                var entry = _entries[x];
                // Later entries overwrite earlier ones with the same id; (7, A), (9, B), (7, C)
                // leave {7: C, 9: B} and a count of 2.
                dictionary[entry.TypeId] = entry.Strategy;
            }

            var result = new RdiTypeHandlingStrategyDictionary(memoryPosition, dictionary.Count);

            foreach (var entry in dictionary)
            {
                result.AddEntry(entry.Key, entry.Value);
            }

            return result;
        }

        public static RdiTypeHandlingStrategyIndex MergeIndexes(RdiTypeHandlingStrategyIndex[] indexes)
        {
            var result = new RdiTypeHandlingStrategyIndex(indexes.Sum(i => i._entries.Length));
            var currentTotal = 0;

            foreach (var index in indexes)
            {
                // Arrays are copied whole and in order, so a later index's entries override
                // earlier ones when mapped.
                Array.Copy(index._entries, 0, result._entries, currentTotal, index._entries.Length);
                currentTotal += index._entries.Length;
            }

            return result;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Entry
        {
            public ulong TypeId;
            public RdiTypeHandlingStrategy Strategy;
        }
    }
}
