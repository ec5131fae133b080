/*
 * Holds items for a fixed number of slots as singly linked chains threaded through one shared,
 * growable entry array. AddItem pushes an item onto a slot's chain, ForEachItem walks that chain,
 * and Clear empties every slot so the array can be reused.
 */
using System;

namespace nCrunch.Common.Containers
{
    public class LightweightJaggedArray<TItemType>
    {
        public LightweightJaggedArray(int size, int initialHeapCount)
        {
            _heap = new ArrayEntry[initialHeapCount];
            _heapIndex = new int[size];
            // Entry 0 is never filled, so 0 can serve as the end-of-chain marker for both slot
            // heads and links.
            _heapCount = 1;
        }

        public void AddItem(int index, TItemType item)
        {
            // The second term matters for small arrays: starting from length 0 with _heapCount 1,
            // the new length is max(0, 2) = 2.
            if (_heapCount >= _heap.Length)
                Array.Resize(ref _heap, Math.Max((int)(_heap.Length * 1.5), _heapCount + 1));

            _heap[_heapCount].Item = item;
            // Each new entry is put in front of the slot's old head, so ForEachItem visits a
            // slot's items newest first.
            _heap[_heapCount].NextIndex = _heapIndex[index];
            _heapIndex[index] = _heapCount;

            _heapCount++;
        }

        public void Clear()
        {
            // Resets the chain heads and the count, and clears the used store entries so their
            // items are no longer referenced.
            for (int i = 0; i < _heapIndex.Length; ++i)
                _heapIndex[i] = 0;

            Array.Clear(_heap, 0, _heapCount);
            _heapCount = 1;
        }

        public void ForEachItem(int index, Action<TItemType> action)
        {
            int itemIndex = _heapIndex[index];

            while (itemIndex > 0)
            {
                ArrayEntry entry = _heap[itemIndex];
                action(entry.Item);
                itemIndex = entry.NextIndex;
            }
        }

        public int Length { get { return _heapIndex.Length; } }

        #region Private Functions

        private struct ArrayEntry
        {
            public int NextIndex;
            public TItemType Item;
        }

        private ArrayEntry[] _heap;
        private int _heapCount;
        private int[] _heapIndex;

        #endregion
    }
}
