/*
 * Wraps a sequence points blob address and a starting document row; each GetEnumerator call
 * creates a new decoder that starts at the beginning of the blob.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public struct CilPortableSequencePointEnumerable : IEnumerable<CilPortableSequencePoint>
    {
        private readonly CilAddress _blobAddress;
        private readonly uint _documentRowIndex;

        /// <summary>
        /// A documentRowIndex of zero tells the enumerator to take the initial document from the
        /// blob header.
        /// </summary>
        public CilPortableSequencePointEnumerable(CilAddress blobAddress, uint documentRowIndex)
        {
            _blobAddress = blobAddress;
            _documentRowIndex = documentRowIndex;
        }

        public IEnumerator<CilPortableSequencePoint> GetEnumerator()
        {
            return new CilPortableSequencePointEnumerator(_blobAddress, _documentRowIndex);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }
}
