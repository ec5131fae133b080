/*
 * Maps each index of an original sequence to its index in an updated sequence, where -1 means the
 * item no longer exists. The map starts as the identity. MapDeletion, MapInsert and MapIndex
 * rewrite entries. DeleteFoldedItems then clears duplicate targets and targets past ToSize, and
 * CheckConsistency verifies that the surviving targets strictly increase.
 */
using System;

namespace nCrunch.Core.ChangeTracking
{
    [Serializable]
    public class DocumentDiffMap
    {
        /// <summary>
        /// _map[i] holds the new index for original index i, or -1 once removed; its length is
        /// fixed at FromSize.
        /// </summary>
        private readonly int[] _map;
        
        public DocumentDiffMap(int fromSize, int toSize)
        {
            _map = new int[fromSize];
            for (var i = 0; i < _map.Length; i++)
                _map[i] = i;

            ToSize = toSize;
        }

        /// <summary>
        /// Any entry that differs from its own index counts as a change, so a single deletion (-1)
        /// is enough.
        /// </summary>
        public bool HasChanges()
        {
            for (var i = 0; i < _map.Length; i++)
            {
                if (_map[i] != i)
                    return true;
            }

            return false;
        }

        #region Properties

        public int ToSize { get; private set; }

        public int FromSize => _map.Length;

        #endregion

        /// <summary>
        /// Out-of-range queries return -1, the same value as a deleted item, so callers cannot tell
        /// the two apart.
        /// </summary>
        protected int GetUpdatedIndexForIndex(int index)
        {
            if ( index < 0 )
                return -1;

            if ( index >= _map.Length )
                return -1;

            return _map[index];
        }

        public void DeleteFoldedItems()
        {
            var previousIndex = int.MinValue;

            // Scanning backwards keeps only the last entry of each run of equal targets, e.g.
            // [0,1,1,2] becomes [0,-1,1,2]; targets at or beyond ToSize are then cleared too.
            for ( var i = _map.Length - 1; i >= 0; i-- )
            {
                var currentIndex = _map[i];
                if ( currentIndex == previousIndex )
                    _map[i] = -1;
                else
                    previousIndex = currentIndex;
            }

            for ( var i = 0; i < _map.Length; i++ )
            {
                if ( _map[i] >= ToSize )
                    _map[i] = -1;
            }
        }

        protected void MapIndex(int originalLineIndex, int newLineIndex)
        {
            _map[originalLineIndex] = newLineIndex;
        }

        /// <summary>
        /// The deleted range becomes -1 and every later entry shifts down by the length, e.g.
        /// identity of size 5, delete at 1 length 2 gives [0,-1,-1,1,2]; a range past the end
        /// throws IndexOutOfRangeException.
        /// </summary>
        public void MapDeletion(int deletionIndexInOriginal, int deletionLength)
        {
            for (var i = 0; i < deletionLength; i++)
                _map[deletionIndexInOriginal + i] = -1;

            for ( var i = deletionIndexInOriginal + deletionLength; i < _map.Length; i++ )
                _map[i] -= deletionLength;
        }

        /// <summary>
        /// Only non-negative entries from the insert point onward shift up, so removed items stay
        /// -1, e.g. identity of size 4, insert at 2 length 3 gives [0,1,5,6].
        /// </summary>
        public void MapInsert(int insertIndexInOriginal, int insertLength)
        {
            for ( var i = insertIndexInOriginal; i < _map.Length; i++ )
            {
                var sourceIndex = i;
                if ( _map[sourceIndex] >= 0 )
                    _map[sourceIndex] += insertLength;
            }
        }

        /// <summary>
        /// Negative entries are not checked but still reset previousValue, so a later value is
        /// compared only with the entry just before it, e.g. [3,-1,2] passes.
        /// </summary>
        public void CheckConsistency()
        {
            var previousValue = -1;
            for ( var i = 0; i < _map.Length; i++ )
            {
                var value = _map[i];
                if ( value >= 0 && value <= previousValue )
                    throw new LineMapInconsistentException();

                previousValue = value;
            }
        }
    }
}
