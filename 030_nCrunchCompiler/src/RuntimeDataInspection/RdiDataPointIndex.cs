/*
 * Stores RDI data points in an append-only array and indexes them two ways. A position map finds
 * them by transient id, and per-marker singly linked chains threaded through the elements find
 * them by coverage marker. Position 0 is a reserved empty slot, so 0 means absent in the id map
 * and ends a chain. Serialization and hashing copy the structs as raw bytes over positions 0
 * through Count.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Compiler.RuntimeDataInspection
{
    public class RdiDataPointIndex : ISelfSerializable
    {
        [System.Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IndexedRdiDataPoint
        {
            public RdiDataPoint Element;
            public int CoverageMarkerIndex;
            /// <summary>
            /// Position of the next element for the same coverage marker, or 0 at the end of the
            /// chain.
            /// </summary>
            public int NextElementPosition;
        }

        private IndexedRdiDataPoint[] _elements;
        /// <summary>
        /// First and last chain positions for each coverage marker; keeping the last one lets
        /// AddElement append without walking the chain.
        /// </summary>
        private IndexedRdiElementPointer[] _elementPositionsByCoverageMarkerIndex;
        protected int[] _elementPositionsByTransientId;
        private int _nextElementIndex = 1;

        public RdiDataPointIndex(int expectedElementCount, int totalLinesOfCode)
        {
            // One extra slot holds the reserved position 0: an expected count of 3 gives 4 slots,
            // with positions 1 to 3 for data.
            _elements = new IndexedRdiDataPoint[expectedElementCount + 1];
            _elementPositionsByTransientId = new int[_elements.Length];
            _elementPositionsByCoverageMarkerIndex = new IndexedRdiElementPointer[totalLinesOfCode];
        }

        private int StoredCount => Count + 1;

        public unsafe void Serialize(SerializationContext context)
        {
            int count = Count;
            int arrayCount = count + 1;

            context.Writer.Write(count);

            context.Writer.Write(_elementPositionsByCoverageMarkerIndex.Length);
            if (_elementPositionsByCoverageMarkerIndex.Length > 0)
            {
                fixed (IndexedRdiElementPointer* positionsPointer = &_elementPositionsByCoverageMarkerIndex[0])
                    context.Writer.Write((byte*)positionsPointer, _elementPositionsByCoverageMarkerIndex.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
            }

            context.Writer.Write(_elementPositionsByTransientId.Length);
            context.Writer.Write(_elementPositionsByTransientId);

            if (_elements.Length > 0)
            {
                // Only positions 0 through Count are written, so spare capacity beyond them is not
                // stored.
                fixed (IndexedRdiDataPoint* elementsPointer = &_elements[0])
                    context.Writer.Write((byte*)elementsPointer, arrayCount * Marshal.SizeOf(typeof(IndexedRdiDataPoint)));
            }
        }

        public unsafe void Deserialize(DeserializationContext context)
        {
            int count = context.Reader.ReadInt32();
            int arrayCount = count + 1;

            _elementPositionsByCoverageMarkerIndex = new IndexedRdiElementPointer[context.Reader.ReadInt32()];
            if (_elementPositionsByCoverageMarkerIndex.Length > 0)
            {
                fixed (IndexedRdiElementPointer* positionsPointer = &_elementPositionsByCoverageMarkerIndex[0])
                    context.Reader.ReadBytes((byte*)positionsPointer, _elementPositionsByCoverageMarkerIndex.Length * Marshal.SizeOf(typeof(IndexedRdiElementPointer)));
            }

            _elementPositionsByTransientId = context.Reader.ReadIntArray(context.Reader.ReadInt32());

            _elements = new IndexedRdiDataPoint[arrayCount];
            if (_elements.Length > 0)
            {
                fixed (IndexedRdiDataPoint* elementsPointer = &_elements[0])
                    context.Reader.ReadBytes((byte*)elementsPointer, _elements.Length * Marshal.SizeOf(typeof(IndexedRdiDataPoint)));
            }

            // The restored element array has no spare capacity, so the next AddElement grows it.
            _nextElementIndex = count + 1;
        }

        public bool IsValidTransientId(uint transientId)
        {
            return transientId < _elementPositionsByTransientId.Length && _elementPositionsByTransientId[(int) transientId] > 0;
        }

        /// <summary>
        /// No checks here: call IsValidTransientId first, since an unmapped id inside the map
        /// returns the empty slot-0 element and an id beyond the map throws.
        /// </summary>
        public RdiDataPoint GetElementByTransientId(uint transientId)
        {
            return _elements[_elementPositionsByTransientId[transientId]].Element;
        }

        public IEnumerable<RdiDataPoint> GetAllElements()
        {
            for (int index = 1; index <= Count; index++)
                yield return _elements[index].Element;
        }

        public void AddElement(RdiDataPoint element, int coverageMarkerIndex)
        {
            if (_elements.Length < Count)
            {
                System.Array.Resize(ref _elements, _elements.Length*2);
                System.Array.Resize(ref _elementPositionsByTransientId, _elements.Length);
            }

            // Doubles the element array when the next position would not fit, keeping the id map
            // at least as long.
            if (_elements.Length <= _nextElementIndex)
            {
                System.Array.Resize(ref _elements, _elements.Length * 2);
                System.Array.Resize(ref _elementPositionsByTransientId, System.Math.Max(_elementPositionsByTransientId.Length, _elements.Length));
            }

            // Transient ids can be sparse, so the map grows to exactly id + 1; for id 10 and a map
            // of 4 entries it becomes 11.
            if (_elementPositionsByTransientId.Length <= element.TransientId)
            {
                System.Array.Resize(ref _elementPositionsByTransientId, ((int) element.TransientId) + 1);
            }

            // Markers outside the pointer array, such as -1, are not chained, but the element is
            // still stored and reachable by id and through GetAllElements.
            if (coverageMarkerIndex >= 0 && coverageMarkerIndex < _elementPositionsByCoverageMarkerIndex.Length)
            {
                // Example: adding A and then B for marker 2 puts A at position 1 as both first and
                // last. It then links A's next to 2 and makes B the last, so the chain yields A
                // then B.
                if (_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition == 0)
                    _elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition = _nextElementIndex;
                else
                    _elements[_elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].LastElementPosition].NextElementPosition = _nextElementIndex;

                _elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].LastElementPosition = _nextElementIndex;
            }

            _elements[_nextElementIndex] = new IndexedRdiDataPoint {Element = element, CoverageMarkerIndex = coverageMarkerIndex};
            // A repeated transient id remaps to the newer element, while the older one stays in
            // its chain and in GetAllElements.
            _elementPositionsByTransientId[element.TransientId] = _nextElementIndex;
            _nextElementIndex++;
        }

        public int Count => _nextElementIndex - 1;
        public int TotalLinesOfCode => _elementPositionsByCoverageMarkerIndex.Length;

        public IEnumerable<RdiDataPoint> GetElementsByCoverageMarkerIndex(int coverageMarkerIndex)
        {
            // Indexes past the marker array yield nothing; the chain is walked in insertion order.
            if (coverageMarkerIndex >= _elementPositionsByCoverageMarkerIndex.Length)
                yield break;

            int elementPosition = _elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition;
            while (elementPosition > 0)
            {
                IndexedRdiDataPoint element = _elements[elementPosition];
                yield return element.Element;
                elementPosition = element.NextElementPosition;
            }
        }

        public IEnumerable<MarkedRdiElement<RdiDataPoint>> GetElementsByCoverageMarkerRange(int coverageMarkerRangeStart, int coverageMarkerRangeEnd)
        {
            // The end is exclusive and clamped to the marker count: start 3 and end 100 with 50
            // markers cover markers 3 to 49.
            coverageMarkerRangeEnd = System.Math.Min(coverageMarkerRangeEnd, _elementPositionsByCoverageMarkerIndex.Length);

            for (int coverageMarkerIndex = coverageMarkerRangeStart; coverageMarkerIndex < coverageMarkerRangeEnd; coverageMarkerIndex++)
            {
                int elementPosition = _elementPositionsByCoverageMarkerIndex[coverageMarkerIndex].FirstElementPosition;
                while (elementPosition > 0)
                {
                    IndexedRdiDataPoint element = _elements[elementPosition];
                    yield return new MarkedRdiElement<RdiDataPoint>(element.Element, coverageMarkerIndex);
                    elementPosition = element.NextElementPosition;
                }
            }
        }

        public unsafe void Hash(ref FNV64 hash)
        {
            // Hashes only the bytes of positions 0 through Count, so spare capacity never affects
            // the result; the id map and marker pointers are not included.
            fixed (IndexedRdiDataPoint* elementsPointer = &_elements[0])
                hash.HashMemory((byte*) elementsPointer, StoredCount * Marshal.SizeOf(typeof(IndexedRdiDataPoint)));
        }
    }
}
