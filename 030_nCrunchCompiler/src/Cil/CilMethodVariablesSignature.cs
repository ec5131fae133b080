/*
 * Exposes a local variables signature as an enumerable of type signatures read in place from
 * metadata. The byte at the start is skipped, a compressed count follows, and the variable type
 * signatures come right after it.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    public struct CilMethodVariablesSignature : IEnumerable<CilTypeSignature>
    {
        private CilAddress _signatureAddress;
        private CilMetadataStream _stream;

        public CilMethodVariablesSignature(CilAddress signatureAddress, CilMetadataStream metadataStream)
        {
            _signatureAddress = signatureAddress;
            _stream = metadataStream;
        }

        public uint Count
        {
            get
            {
                // Re-decodes the compressed count on every call, skipping the leading byte.
                return (_signatureAddress + 1).ReadCompressedUInt32();
            }
        }

        public CilTypeSignatureEnumerator GetEnumerator()
        {
            CilAddress ptr = _signatureAddress + 1;
            // Reading the count also moves ptr onto the first type signature, which is where the
            // enumerator must start.
            uint count = ptr.ReadCompressedUInt32AndAdvance();
            return new CilTypeSignatureEnumerator(ptr, count, _stream);
        }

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
