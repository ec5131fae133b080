/*
 * Wraps the address of a hoisted scopes blob. Each GetEnumerator call builds a new enumerator that
 * reads the blob's size prefix itself, so separate enumerations never share a read position.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public struct CilPortableHoistedScopesEnumerable : IEnumerable<CilPortableHoistedScope>
    {
        private readonly CilAddress _blobAddress;

        public CilPortableHoistedScopesEnumerable(CilAddress blobAddress)
        {
            _blobAddress = blobAddress;
        }

        public IEnumerator<CilPortableHoistedScope> GetEnumerator()
        {
            return new CilPortableHoistedScopesEnumerator(_blobAddress);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }
}
