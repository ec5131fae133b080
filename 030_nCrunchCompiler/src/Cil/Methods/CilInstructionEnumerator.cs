/*
 * Walks a method body's instructions in order, starting at the first instruction address and
 * stepping forward by each instruction's size until the end offset is reached. Because it is a
 * struct, each copy keeps its own position. Reset is unsupported, so restarting needs a new
 * enumerator.
 */
#region

using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

#endregion

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilInstructionEnumerator : IEnumerator<CilInstruction>
    {
        private readonly uint _endOffset;
        /// <summary>
        /// Current already holds the first instruction before MoveNext is called, so the first
        /// MoveNext only checks bounds instead of advancing. A zero code size therefore yields
        /// nothing.
        /// </summary>
        private bool _isFirst;
        private CilInstruction _current;

        public CilInstructionEnumerator(CilAddress firstInstructionAddress, uint methodCodeSizeInBytes)
        {
            _current = new CilInstruction(firstInstructionAddress);
            _endOffset = firstInstructionAddress.Offset + methodCodeSizeInBytes;
            _isFirst = true;
        }

        public CilInstruction Current
        {
            get { return _current; }
        }

        object IEnumerator.Current
        {
            get
            {
                // Boxing through the non-generic interface is checked here before the struct is
                // returned as an object.
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return Current;
            }
        }

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            if (_isFirst)
            {
                _isFirst = false;
                return _current.Address.Offset < _endOffset;
            }

            var nextOffset = _current.Address.Offset + _current.SizeInBytes;
            // The next instruction is produced only if its start lies below the end offset.
            if (nextOffset >= _endOffset)
                return false;

            _current = new CilInstruction(new CilAddress(_current.Address.RawData, nextOffset));
            return true;
        }

        public void Reset()
        {
            throw new System.NotSupportedException();
        }
    }
}
