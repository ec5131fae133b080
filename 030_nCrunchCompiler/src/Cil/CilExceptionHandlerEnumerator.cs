/*
 * Walks exception handler entries packed back to back in memory, giving one CilExceptionHandler
 * view per entry. The caller supplies the first entry's address, the count and the layout, and
 * each MoveNext steps forward by a fixed entry size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    public struct CilExceptionHandlerEnumerator : IEnumerator<CilExceptionHandler>
    {
        private readonly bool _isFat;

        /// <summary>
        /// Lets the first MoveNext keep the handler built in the constructor rather than stepping
        /// past it.
        /// </summary>
        private bool _isFirstIteration;

        private CilAddress _handlerStart;

        private CilExceptionHandler _current;
        private uint _remainingHandlers;

        public CilExceptionHandlerEnumerator(CilAddress firstHandlerAddress, uint count, bool isFat)
        {
            _handlerStart = firstHandlerAddress;
            _remainingHandlers = count;
            _isFat = isFat;
            _isFirstIteration = true;
            _current = new CilExceptionHandler(firstHandlerAddress, _isFat);
        }

        public CilExceptionHandler Current
        {
            get
            {
                return _current;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return _current;
            }
        }

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            // A count of zero yields no handlers at all.
            if (_remainingHandlers == 0)
                return false;

            if (_isFirstIteration)
                _isFirstIteration = false;
            else
                _current = new CilExceptionHandler(_current.Address + (_isFat ? 24 : 12), _isFat);

            _remainingHandlers--;
            return true;
        }

        public void Reset()
        {
            // Only one forward pass is possible; get a fresh enumerator from the collection
            // instead.
            throw new NotSupportedException();
        }
    }
}
