/*
 * Steps through a known count of named arguments packed back to back in an attribute blob,
 * building each one at the end of the previous one. The count, not the data, decides when
 * iteration stops, and Reset is not supported.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
    public struct CilAttributeNamedArgumentEnumerator : IEnumerator<CilAttributeNamedArgument>
    {
        private CilAttributeNamedArgument _current;
        private readonly CilCustomAttribute _customAttribute;
        private uint _countLeft;
        private bool _isFirst;

        public CilAttributeNamedArgumentEnumerator(CilAddress argumentStartAddress, uint count, CilCustomAttribute customAttribute)
        {
            _customAttribute = customAttribute;

            _countLeft = count;
            _current = new CilAttributeNamedArgument(argumentStartAddress, customAttribute);
            _isFirst = true;
        }

        public CilAttributeNamedArgument Current { get { return _current; } }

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
            // _countLeft drops by one on each successful MoveNext, so a count of 0 yields nothing
            // and a count of 2 yields exactly two arguments.
            if (_countLeft == 0)
                return false;

            if (_isFirst)
                _isFirst = false;
            else
                _current = new CilAttributeNamedArgument(_current.Address + _current.SizeInBytes, _customAttribute);

            _countLeft--;

            return true;
        }

        public void Reset()
        {
            throw new System.NotSupportedException();
        }
    }
}
