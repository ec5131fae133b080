using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    /// <summary>
    /// Walks a run of consecutive type signatures laid out back to back, such as a method's
    /// parameter list. Each element starts where the previous one ends, so the enumerator can only
    /// move forward.
    /// </summary>
    public struct CilTypeSignatureEnumerator : IEnumerator<CilTypeSignature>
    {
        private CilTypeSignature _current;
        private uint _count;
        private bool _isFirst;
        private readonly CilModule _module;




        public CilTypeSignatureEnumerator(CilAddress parameterStartAddress, uint count, CilModule module)
        {
            _module = module;
            // With a zero count no signature is read at all, so an empty list never touches the
            // start address.
            _current = count == 0 ? new CilTypeSignature() : new CilTypeSignature(parameterStartAddress, module);
            _count = count;
            _isFirst = true;
        }





        /// <summary>
        /// Gets the element in the collection at the current position of the enumerator.
        /// </summary>
        /// <returns>
        /// The element in the collection at the current position of the enumerator.
        /// </returns>
        public CilTypeSignature Current => _current;



        /// <summary>
        /// Gets the current element in the collection.
        /// </summary>
        /// <returns>
        /// The current element in the collection.
        /// </returns>
        object IEnumerator.Current
        {
            get
            {
                // Going through the non-generic interface boxes the struct, so the restriction
                // check runs first.
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return _current;
            }
        }




        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the enumerator was successfully advanced to the next element; <c>false</c> if the enumerator has reached the end of the collection.
        /// </returns>
        public bool MoveNext()
        {
            if (_count == 0)
            {
                return false;
            }

            // The first MoveNext keeps the signature built in the constructor. Every later call
            // reads the next one at the current address plus its size. For example, a 3-byte
            // signature at 0x40 puts the next one at 0x43.
            if (_isFirst)
            {
                _isFirst = false;
            }
            else
            {
                _current = new CilTypeSignature(_current.Address + _current.SizeInBytes, _module);
            }

            // Count says how many elements are left. Once it reaches zero, MoveNext returns false
            // and Current keeps the last element.
            _count--;
            return true;
        }

        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        /// <exception cref="System.NotSupportedException">This operation is not supported.</exception>
        public void Reset()
        {
            // The start position is lost after the first advance, so the enumerator can't be
            // rewound. Build a new one instead.
            throw new NotSupportedException();
        }
    }
}
