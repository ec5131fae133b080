/*
 * Exposes a method's parameter type signatures as a sequence; the struct stores only the start
 * address, parameter count and module, and hands all three to each new enumerator.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Methods
{
    public struct CilMethodParameters : IEnumerable<CilTypeSignature>
    {
        CilAddress parametersStartAddress;
        uint         parameterCount;
        CilModule   module;
 
        public CilMethodParameters(CilAddress parametersStartAddress, uint parameterCount, CilModule module)
        {
            this.parametersStartAddress = parametersStartAddress;
            this.parameterCount = parameterCount;
            this.module = module;
        }

        /// <summary>
        /// This public method lets foreach bind directly to the returned enumerator type, so
        /// iterating needs no interface call.
        /// </summary>
        public CilTypeSignatureEnumerator GetEnumerator()
        {
            return new CilTypeSignatureEnumerator(parametersStartAddress, parameterCount, this.module);
        }

        /// <summary>
        /// Usually reached only after converting the struct to an interface, which boxes it, so the
        /// boxing check runs first.
        /// </summary>
        IEnumerator<CilTypeSignature> IEnumerable<CilTypeSignature>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }
}
