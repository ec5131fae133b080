/*
 * Walks the items of one custom metadata record. The constructor reads a count byte and positions
 * on the first item at the next 4-byte boundary. Each MoveNext after the first steps forward by
 * the current item's SizeInBytes. A default instance has a count of zero and yields nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbCustomMetadataItemEnumerator : IEnumerator<CilLegacyPdbCustomMetadataItem>
    {
        private CilLegacyPdbCustomMetadataItem _current;
        private uint _countLeft;
        private bool _isFirst;

        public CilLegacyPdbCustomMetadataItemEnumerator(CilAddress oemRecordAddress)
        {
            _countLeft = oemRecordAddress.ReadByteAndAdvance();
            _current = new CilLegacyPdbCustomMetadataItem(oemRecordAddress.AlignToMultipleOf4());
            _isFirst = true;
        }

        public CilLegacyPdbCustomMetadataItem Current => _current;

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
            if (_countLeft == 0)
                return false;

            // The first call only confirms the item set up by the constructor; later calls step
            // forward.
            if (_isFirst)
                _isFirst = false;
            else
                _current = new CilLegacyPdbCustomMetadataItem(_current.Address + _current.SizeInBytes);

            _countLeft--;
            return true;
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
