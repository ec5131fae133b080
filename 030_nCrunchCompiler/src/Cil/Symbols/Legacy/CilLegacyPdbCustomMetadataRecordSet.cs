/*
 * Recognizes a custom metadata record by fixed identifying values at its start, and if they all
 * match, stores where its item list begins; otherwise it enumerates as empty. The public struct
 * GetEnumerator lets foreach run without boxing, while the interface versions go through the
 * boxing restriction check first.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbCustomMetadataRecordSet : IEnumerable<CilLegacyPdbCustomMetadataItem>
    {
        private readonly CilAddress? _metadataItemsAddress;

        public CilLegacyPdbCustomMetadataRecordSet(CilAddress address)
        {
            _metadataItemsAddress = null;

            var pdb_id_part_1 = address.ReadUInt64AndAdvance();
            var pdb_id_part_2 = address.ReadUInt64AndAdvance();
            // After the 16 identifying bytes, 4 more are skipped before the next check.
            address.Advance(4);

            if (pdb_id_part_1 == 5320538638456078281 && pdb_id_part_2 == 6968383343130387900)
            {
                if (address.CanRead(8) && address.ReadUInt64AndAdvance() == 214752821325 && address.ReadByteAndAdvance() == 4)
                {
                    // The address now points at the count byte that follows the version byte 4.
                    // This is the same layout CilLegacyCustomMetadataDefiner writes.
                    _metadataItemsAddress = address;
                }
            }
        }

        public CilLegacyPdbCustomMetadataItemEnumerator GetEnumerator()
        {
            if (_metadataItemsAddress.HasValue)
                return new CilLegacyPdbCustomMetadataItemEnumerator(_metadataItemsAddress.Value);
            
            return new CilLegacyPdbCustomMetadataItemEnumerator();
        }

        IEnumerator<CilLegacyPdbCustomMetadataItem> IEnumerable<CilLegacyPdbCustomMetadataItem>.GetEnumerator()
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
