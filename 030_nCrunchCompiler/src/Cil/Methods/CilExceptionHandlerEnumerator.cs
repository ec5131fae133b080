/*
 * Steps through clauses that lie back to back, starting at a given address and moving 12 or 24
 * bytes each time, and yields each one as a CilExceptionHandler. The constructor already builds
 * the first clause, so the first MoveNext only uses it without moving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilExceptionHandlerEnumerator : IEnumerator<CilExceptionHandler>
    {
        private readonly bool _isFat;

        private bool _isFirst;
        private CilExceptionHandler _current;
        /// <summary>
        /// The number of clauses still to yield; if it starts at zero, the first MoveNext returns
        /// false.
        /// </summary>
        private uint _count;

        public CilExceptionHandlerEnumerator(CilAddress firstHandlerAddress, uint count, bool isFat)
        {
            _count = count;
            _isFat = isFat;

            _isFirst = true;
            _current = new CilExceptionHandler(firstHandlerAddress, _isFat);
        }

        public CilExceptionHandler Current
        {
            get { return _current; }
        }

        object IEnumerator.Current
        {
            get
            {
                // Runs the boxing check before the struct is boxed through the non-generic
                // interface.
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return _current;
            }
        }

        public void Dispose()
        {}

        public bool MoveNext()
        {
            if (_count == 0)
                return false;

            if (_isFirst)
                _isFirst = false;
            else
                _current = new CilExceptionHandler(_current.Address + (_isFat ? 24 : 12), _isFat);

            _count--;
            return true;
        }

        public void Reset()
        {
            // The enumerator only moves forward; a new one must be obtained to start over.
            throw new NotSupportedException();
        }
    }
}
