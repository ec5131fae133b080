/*
 * Walks an attribute's fixed constructor arguments in step with the constructor's parameter types:
 * each parameter type decides how the next value is read, and each value begins where the previous
 * one ends. Positions are found only by this forward walk, and Reset is not supported.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
    public struct CilAttributeConstructorArgumentEnumerator : IEnumerator<CilAttributeArgument>
    {
        private CilAttributeArgument _current;
        private readonly CilCustomAttribute _customAttribute;
        private CilTypeSignatureEnumerator _constructorParameterTypesEnumerator;
        private bool _isFirst;

        public CilAttributeConstructorArgumentEnumerator(CilAddress parameterStartAddress, CilTypeSignatureEnumerator constructorParameterTypesEnumerator, CilCustomAttribute customAttribute)
        {
            _customAttribute = customAttribute;
            _constructorParameterTypesEnumerator = constructorParameterTypesEnumerator;

            // The first argument is built here at the start address; on its first call MoveNext
            // only marks it as current.
            _current = new CilAttributeArgument(parameterStartAddress, _customAttribute, _constructorParameterTypesEnumerator.Current);
            _isFirst = true;
        }

        public CilAttributeArgument Current { get { return _current; } }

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
            if (!_constructorParameterTypesEnumerator.MoveNext())
                return false;

            if (_isFirst)
                _isFirst = false;
            else
                _current = new CilAttributeArgument(_current.Address + _current.SizeInBytes, _customAttribute, _constructorParameterTypesEnumerator.Current);

            return true;
        }

        public void Reset()
        {
            throw new System.NotSupportedException();
        }
    }
}
