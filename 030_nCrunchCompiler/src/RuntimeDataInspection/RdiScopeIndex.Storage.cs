/*
 * Keeps the scopes of an index in one growing array and links the scopes of each coverage marker
 * into a chain: a per-marker pointer holds the first and last positions, and each stored scope
 * holds the position of the next one. A second map turns transient ids into array positions, so
 * scopes can be looked up by id. _nextElementIndex is shared by all of these: AddElement writes at
 * it, Count comes from it, and Serialize and Hash cover the slots below it. Deserialize replaces
 * every array and then resets that index, so scopes added afterwards are appended after the loaded
 * ones.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Compiler.RuntimeDataInspection
{
    /// <summary>
    /// Storage of the scope index, laid out as RdiDataPointIndex's: scopes sit in one array where
    /// slot 0 is never used, so position 0 means "none" in the coverage marker chains (bufferData),
    /// in each NextElementPosition link and in the transient id map.
    /// </summary>
    public partial class RdiScopeIndex
    {
        /// <summary>
        /// Packed sequential layout lets an array of these be copied as raw bytes when it is
        /// serialized and hashed.
        /// </summary>
        [System.Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IndexedRdiScope
        {
            public RdiScope Element;
            public int CoverageMarkerIndex;
            /// <summary>
            /// Stays 0 until a later scope joins the same marker's chain, so 0 ends the chain.
            /// </summary>
            public int NextElementPosition;
        }

        private IndexedRdiScope[] bufferStorage;
        private IndexedRdiElementPointer[] bufferData;
        /// <summary>
        /// Maps a transient id to its storage position; ids never added map to 0.
        /// </summary>
        private int[] _elementPositionsByTransientId;
        /// <summary>
        /// Starts at 1 because slot 0 is reserved, which makes Count equal to _nextElementIndex -
        /// 1.
        /// </summary>
        private int _nextElementIndex = 1;

        public RdiScopeIndex(int expectedElementCount, int totalLinesOfCode)
        {
            // The extra slot is the reserved slot 0; for example, an expectedElementCount of 3
            // gives 4 slots, holding positions 1 to 3.
            bufferStorage = new IndexedRdiScope[expectedElementCount + 1];
            _elementPositionsByTransientId = new int[bufferStorage.Length];
            // One first/last pair per coverage marker, indexed by marker index.
            bufferData = new IndexedRdiElementPointer[totalLinesOfCode];
        }

        public int Count => _nextElementIndex - 1;

        public int TotalLinesOfCode => bufferData.Length;

        public unsafe void Serialize(SerializationContext context)
        {
            var count = Count;
            // The order written here is count, the marker table, the transient id map and then the
            // storage, and Deserialize reads the parts back in that same order.
            context.Writer.Write(count);

            context.Writer.Write(bufferData.Length);
            // Taking &bufferData[0] of an empty array would throw, so an empty table writes only
            // its length.
            if (bufferData.Length > 0)
            {
                fixed (IndexedRdiElementPointer* dataPtr = &bufferData[0])
                    context.Writer.Write((byte*) dataPtr, bufferData.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
            }

            context.Writer.Write(_elementPositionsByTransientId.Length);
            context.Writer.Write(_elementPositionsByTransientId);

            // Slot 0 and the filled slots are written, not the spare capacity.
            fixed (IndexedRdiScope* storagePtr = &bufferStorage[0])
                context.Writer.Write((byte*) storagePtr, (count + 1) * Marshal.SizeOf(typeof(IndexedRdiScope)));
        }

        public unsafe void Deserialize(DeserializationContext context)
        {
            var count = context.Reader.ReadInt32();

            bufferData = new IndexedRdiElementPointer[context.Reader.ReadInt32()];
            if (bufferData.Length > 0)
            {
                fixed (IndexedRdiElementPointer* dataPtr = &bufferData[0])
                    context.Reader.ReadBytes((byte*) dataPtr, bufferData.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
            }

            _elementPositionsByTransientId = context.Reader.ReadIntArray(context.Reader.ReadInt32());

            // Storage is sized exactly to count + 1, so the next AddElement doubles it; with count
            // 0 the length is 1, and adding at position 1 grows it to 2.
            bufferStorage = new IndexedRdiScope[count + 1];
            fixed (IndexedRdiScope* storagePtr = &bufferStorage[0])
                context.Reader.ReadBytes((byte*) storagePtr, bufferStorage.Length * Marshal.SizeOf(typeof(IndexedRdiScope)));

            _nextElementIndex = count + 1;
        }

        public bool IsValidTransientId(uint transientId)
        {
            // False for an id beyond the map, or for one that maps to position 0.
            return transientId < _elementPositionsByTransientId.Length && _elementPositionsByTransientId[(int) transientId] > 0;
        }

        /// <summary>
        /// Unchecked; callers test IsValidTransientId first.
        /// </summary>
        public RdiScope GetElementByTransientId(uint transientId)
        {
            return bufferStorage[_elementPositionsByTransientId[transientId]].Element;
        }

        public IEnumerable<RdiScope> GetAllElements()
        {
            return GetScopes();
        }

        /// <summary>
        /// A scope outside the line range is kept and found by transient id, but is on no coverage
        /// marker chain. Scopes of one marker keep the order they were added in.
        /// </summary>
        public void AddElement(RdiScope element, int coverageMarkerIndex)
        {
            if (bufferStorage.Length <= _nextElementIndex)
                System.Array.Resize(ref bufferStorage, bufferStorage.Length * 2);

            // Grows to the larger of double the length and id + 1; for example, length 8 and
            // transient id 20 give 21.
            if (_elementPositionsByTransientId.Length <= element.TransientId)
                System.Array.Resize(ref _elementPositionsByTransientId, System.Math.Max(_elementPositionsByTransientId.Length * 2, (int) element.TransientId + 1));

            if (coverageMarkerIndex >= 0 && coverageMarkerIndex < bufferData.Length)
            {
                // Appends to the tail of the chain. For scopes stored at positions 2 and 5 on
                // marker 7: First = 2, storage[2].NextElementPosition = 5, Last = 5.
                if (bufferData[coverageMarkerIndex].FirstElementPosition == 0)
                    bufferData[coverageMarkerIndex].FirstElementPosition = _nextElementIndex;
                else
                    bufferStorage[bufferData[coverageMarkerIndex].LastElementPosition].NextElementPosition = _nextElementIndex;

                bufferData[coverageMarkerIndex].LastElementPosition = _nextElementIndex;
            }

            bufferStorage[_nextElementIndex] = new IndexedRdiScope {Element = element, CoverageMarkerIndex = coverageMarkerIndex};
            // Adding a second scope with the same transient id points the map at the newer slot,
            // while the older scope stays in storage.
            _elementPositionsByTransientId[element.TransientId] = _nextElementIndex;
            _nextElementIndex++;
        }

        public IEnumerable<RdiScope> GetElementsByCoverageMarkerIndex(int coverageMarkerIndex)
        {
            return GetScopesInElement(coverageMarkerIndex);
        }

        public IEnumerable<MarkedRdiElement<RdiScope>> GetElementsByCoverageMarkerRange(int coverageMarkerRangeStart, int coverageMarkerRangeEnd)
        {
            return GetScopesInMarkedElements(coverageMarkerRangeStart, coverageMarkerRangeEnd);
        }

        /// <summary>
        /// Covers slot 0 and the filled slots, so equal contents hash equally whatever the
        /// capacity.
        /// </summary>
        public unsafe void Hash(ref FNV64 hash)
        {
            fixed (IndexedRdiScope* storagePtr = &bufferStorage[0])
                hash.HashMemory((byte*) storagePtr, (Count + 1) * Marshal.SizeOf(typeof(IndexedRdiScope)));
        }
    }
}
