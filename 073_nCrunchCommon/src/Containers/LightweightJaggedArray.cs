using System;

namespace nCrunch.Common.Containers
{
    /// <summary>
    /// Stores a collection of items against an index without requiring arrays to be created for each index
    /// </summary>
    public class LightweightJaggedArray<TItemType>
    {
        /// <summary>
        /// One node of a per-index singly linked chain stored inside the shared heap array.
        /// </summary>
        private struct ArrayEntry
        {
            public int NextIndex;
            public TItemType Item;
        }

        private ArrayEntry[] _heap;
        private int _heapCount;

        private int[] _heapIndex;

        public LightweightJaggedArray(int size, int initialHeapCount)
        {
            _heap = new ArrayEntry[initialHeapCount];
            _heapIndex = new int[size];
            // Slot 0 is reserved as the end-of-chain marker, so real entries start at 1.
            _heapCount = 1;
        }

        public void AddItem(int index, TItemType item)
        {
            // Grows by half, with at least one slot; for example a length of 1 gives max(1, 2) =
            // 2.
            if (_heapCount >= _heap.Length)
                Array.Resize(ref _heap, Math.Max((int)(_heap.Length * 1.5), _heapCount + 1));

            _heap[_heapCount].Item = item;
            // New items are pushed at the head, so ForEachItem visits them newest first.
            _heap[_heapCount].NextIndex = _heapIndex[index];

            _heapIndex[index] = _heapCount;

            _heapCount++;
        }

        /// <summary>
        /// Resets the chain heads and the heap count, and clears used heap slots so their items are
        /// no longer referenced.
        /// </summary>
        public void Clear()
        {
            for (var n = 0; n < _heapIndex.Length; n++)
                _heapIndex[n] = 0;

            Array.Clear(_heap, 0, _heapCount);
            _heapCount = 1;
        }

        public void ForEachItem(int index, Action<TItemType> action)
        {
            var i = _heapIndex[index];

            while (i > 0)
            {
                var entry = _heap[i];
                action(entry.Item);
                i = entry.NextIndex;
            }
        }

        public int Length
        {
            get { return _heapIndex.Length; }
        }
    }
}
