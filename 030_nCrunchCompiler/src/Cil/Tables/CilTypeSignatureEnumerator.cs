/*
 * Walks count type signatures laid out back to back. The first sits at the given start address,
 * and each next one begins where the previous ends, at its address plus SizeInBytes.
 */
namespace nCrunch.Compiler.Cil.Tables
{
    using System;
    using System.Collections.Generic;

    using nCrunch.Compiler.Cil.Utility;

    public struct CilTypeSignatureEnumerator : IEnumerator<CilTypeSignature>
    {
        private CilTypeSignature currentSignature;
        private uint count;
        private bool firstTime;
        private CilMetadataStream metadataStream;
        
        public CilTypeSignatureEnumerator(CilAddress parameterStartAddress, uint count, CilMetadataStream metadataStream)
        {
            this.metadataStream = metadataStream;
            this.currentSignature = new CilTypeSignature(parameterStartAddress, metadataStream);
            this.count = count;
            this.firstTime = true;
        }

        public CilTypeSignature Current
        {
            get { return currentSignature; }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return currentSignature;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A zero count yields nothing; otherwise count drops by one per item, so count 2 gives
        /// true, true, then false.
        /// </summary>
        public bool MoveNext()
        {
            if (count == 0)
                return false;

            // The first call keeps the signature built in the constructor, which is also what
            // Current returns before any call.
            if (firstTime)
            {
                firstTime = false;
            }
            else
            {                
                // This needs the previous signature's size, so items can only be visited in order.
                currentSignature = new CilTypeSignature(currentSignature.Address + currentSignature.SizeInBytes, metadataStream);
            }

            count--;
            return true;
        }

        public void Reset()
        {
            throw new NotImplementedException();
        }
    }
}
