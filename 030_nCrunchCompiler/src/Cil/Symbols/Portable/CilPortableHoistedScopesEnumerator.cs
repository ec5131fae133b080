/*
 * Reads hoisted scope records from a blob laid out as a compressed byte size followed by fixed
 * eight-byte records, each a four-byte start offset and then a four-byte length. The constructor
 * reads the size to find where the blob ends, and MoveNext decodes one record per call until the
 * read position reaches that end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public struct CilPortableHoistedScopesEnumerator : IEnumerator<CilPortableHoistedScope>, IDisposable
    {
        private CilAddress _currentScopeAddress;
        private readonly CilAddress _blobEndAddress;
        private CilPortableHoistedScope _current;

        public CilPortableHoistedScopesEnumerator(CilAddress blobAddress)
        {
            var blobSize = blobAddress.ReadCompressedUInt32AndAdvance();

            _currentScopeAddress = blobAddress;
            _blobEndAddress = _currentScopeAddress + blobSize;
            _current = new CilPortableHoistedScope();
        }

        public CilPortableHoistedScope Current => _current;

        object IEnumerator.Current
        {
            get
            {
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return Current;
            }
        }

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            // Example: a size of 16 yields two scopes, after which the position equals the end and
            // enumeration stops.
            if (_currentScopeAddress.Offset >= _blobEndAddress.Offset)
                return false;

            _current = new CilPortableHoistedScope
            {
                StartOffset = _currentScopeAddress.ReadUInt32(),
                Length = (_currentScopeAddress + 4).ReadUInt32()
            };
            _currentScopeAddress.Advance(8);
            return true;
        }

        public void Reset()
        {
            throw new NotImplementedException();
        }
    }
}
