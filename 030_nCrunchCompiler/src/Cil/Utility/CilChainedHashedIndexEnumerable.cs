/*
 * Enumerates the items of one key by walking the index's entry chain through GetFirstEntry and
 * GetNextEntry. It holds only the index, the key and the current entry number. Calling
 * GetEnumerator on the struct lets foreach run without allocating. The interface versions box the
 * struct, so they first call CilStructBoxingNotAllowedException.EnforceBoxingRestriction.
 */
using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Compiler.Cil.Utility
{
    /// <summary>
    /// The items stored under one key of a CilChainedHashedIndex, in the order they were added.
    /// </summary>
    public struct CilChainedHashedIndexEnumerable<TItemType> : IEnumerable<TItemType>
    {
        private readonly CilChainedHashedIndex<TItemType> _index;
        private readonly uint _key;

        public CilChainedHashedIndexEnumerable(CilChainedHashedIndex<TItemType> index, uint key)
        {
            _index = index;
            _key = key;
        }

        /// <summary>
        /// foreach binds to this public method by pattern, so the struct Enumerator is used
        /// directly and never boxed.
        /// </summary>
        public Enumerator GetEnumerator()
        {
            return new Enumerator(_index, _key);
        }

        IEnumerator<TItemType> IEnumerable<TItemType>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        public struct Enumerator : IEnumerator<TItemType>
        {
            private readonly CilChainedHashedIndex<TItemType> _index;
            private readonly uint _key;
            /// <summary>
            /// -1 means either not yet started or past the end; _started tells these two states
            /// apart.
            /// </summary>
            private int _currentEntry;
            private bool _started;

            public Enumerator(CilChainedHashedIndex<TItemType> index, uint key)
            {
                _index = index;
                _key = key;
                _currentEntry = -1;
                _started = false;
            }

            /// <summary>
            /// Only meaningful after MoveNext has returned true.
            /// </summary>
            public TItemType Current => _index.GetItem(_currentEntry);

            object IEnumerator.Current
            {
                get
                {
                    CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                    return Current;
                }
            }

            public bool MoveNext()
            {
                // The first call finds the key's first entry, and later calls follow the chain.
                // For a key whose entries sit at 0 and 4, the calls give 0, then 4, then -1. Once
                // at -1 the position stays there, so further calls keep returning false.
                if (!_started)
                {
                    _started = true;
                    _currentEntry = _index.GetFirstEntry(_key);
                }
                else if (_currentEntry >= 0)
                    _currentEntry = _index.GetNextEntry(_currentEntry, _key);

                return _currentEntry >= 0;
            }

            /// <summary>
            /// Returns to the state before the first MoveNext, so the walk restarts from the key's
            /// first entry.
            /// </summary>
            public void Reset()
            {
                _currentEntry = -1;
                _started = false;
            }

            public void Dispose()
            {
            }
        }
    }
}
