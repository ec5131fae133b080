/*
 * Exposes a method's parameter type signatures as a sequence, read lazily from a start address for
 * a fixed count.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilMethodParameters : IEnumerable<CilTypeSignature>
    {
        private readonly CilAddress parametersStartAddress;
        private readonly uint parameterCount;
        private readonly CilMetadataStream metadataStream;

        public CilMethodParameters(CilAddress parametersStartAddress, uint parameterCount, CilMetadataStream metadataStream)
        {
            this.parametersStartAddress = parametersStartAddress;
            this.parameterCount = parameterCount;
            this.metadataStream = metadataStream;
        }

        /// <summary>
        /// Returning the concrete enumerator type lets foreach use it directly, not through the
        /// interface methods below.
        /// </summary>
        public CilTypeSignatureEnumerator GetEnumerator()
        {
            return new CilTypeSignatureEnumerator(parametersStartAddress, parameterCount, metadataStream);
        }

        IEnumerator<CilTypeSignature> IEnumerable<CilTypeSignature>.GetEnumerator()
        {
            // The interface paths, used only when the struct is treated as IEnumerable, call
            // EnforceBoxingRestriction before handing out the enumerator. The cast also requires
            // CilTypeSignatureEnumerator to implement IEnumerator<CilTypeSignature>.
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return (IEnumerator<CilTypeSignature>) GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return (IEnumerator) GetEnumerator();
        }
    }
}
