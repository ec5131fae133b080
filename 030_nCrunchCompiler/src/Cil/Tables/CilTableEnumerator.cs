/*
 * Each successful MoveNext asks the row resolver for the row at the current index, keeps it as
 * Current and then steps the index; Reset returns to the start index and clears Current, so the
 * enumerator can be walked again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    /// <summary>
    /// Walks table rows from a 1-based start index up to an exclusive end index, building each row
    /// on demand; a struct so foreach over a table allocates nothing.
    /// </summary>
    public struct CilTableEnumerator<TRowType> : IEnumerator<TRowType>
    {
        private readonly uint _startIndex;
        private readonly uint _endIndex;
        private readonly Func<uint, TRowType> _rowResolver;
        private uint _currentIndex;
        private TRowType _current;

        public CilTableEnumerator(uint startIndex, uint endIndex, Func<uint, TRowType> rowResolver)
        {
            _startIndex = startIndex;
            _endIndex = endIndex;
            _rowResolver = rowResolver;
            _currentIndex = startIndex;
            _current = default(TRowType);
        }

        public TRowType Current
        {
            get { return _current; }
        }

        object IEnumerator.Current
        {
            get
            {
                // Returning the row as object boxes it when the row type is a struct, so this path
                // goes through the boxing check first.
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return Current;
            }
        }

        public bool MoveNext()
        {
            // The end index is exclusive: with start 1 and end 4, rows 1, 2 and 3 are resolved,
            // and then MoveNext returns false.
            if (_currentIndex >= _endIndex)
                return false;

            _current = _rowResolver(_currentIndex);
            _currentIndex++;
            return true;
        }

        public void Reset()
        {
            _currentIndex = _startIndex;
            _current = default(TRowType);
        }

        public void Dispose()
        {
        }
    }
}
