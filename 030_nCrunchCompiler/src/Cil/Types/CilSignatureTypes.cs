/*
 * Enumerable view over a run of consecutive type signatures, given the address of the first and
 * how many follow. Its public GetEnumerator returns the struct enumerator so foreach does not box,
 * while the interface implementations, which would box, call EnforceBoxingRestriction first.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public struct CilSignatureTypes : IEnumerable<CilTypeSignature>
    {
        private readonly CilAddress _parametersStartAddress;
        private readonly uint _parameterCount;
        private readonly CilModule _module;

        public CilSignatureTypes(CilAddress parametersStartAddress, uint parameterCount, CilModule module)
        {
            _parametersStartAddress = parametersStartAddress;
            _parameterCount = parameterCount;
            _module = module;
        }

        public CilTypeSignatureEnumerator GetEnumerator()
        {
            return new CilTypeSignatureEnumerator(_parametersStartAddress, _parameterCount, _module);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator<CilTypeSignature> IEnumerable<CilTypeSignature>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }
}
