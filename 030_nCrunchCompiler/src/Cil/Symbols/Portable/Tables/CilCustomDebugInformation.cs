/*
 * Reads a row of the portable CustomDebugInformation table: a parent coded index, a kind GUID heap
 * index and a value blob index. Their widths depend on the module, so each column offset is the
 * sum of the widths before it. DumpAsText labels those columns and, when the kind is the module's
 * hoisted local scopes GUID, also breaks down the value blob.
 */
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public struct CilCustomDebugInformation
    {
        private CilPortableSymbolsModule _module;
        private CilAddress _rowAddress;

        public CilCustomDebugInformation(CilAddress rowAddress, CilPortableSymbolsModule module)
        {
            _rowAddress = rowAddress;
            _module = module;
        }

        public CilHasCustomDebugInformationCodedIndex ParentType => new CilHasCustomDebugInformationCodedIndex(_module.ReadCodedIndex(_rowAddress, CilCodedIndexType.HasCustomDebugInformation));
        /// <summary>
        /// Kind is the raw GUID heap offset, which DumpAsText compares with the module's hoisted
        /// local scopes offset; KindGuid reads the GUID itself.
        /// </summary>
        public uint Kind => _module.ReadGuidHeapOffset(_rowAddress + _module.GetCodedIndexSize(CilCodedIndexType.HasCustomDebugInformation));
        public CilGuid KindGuid => _module.ReadGuid(_rowAddress + _module.GetCodedIndexSize(CilCodedIndexType.HasCustomDebugInformation));
        public CilAddress BlobValue => _module.ReadBlobAsAddress(_rowAddress + _module.GetCodedIndexSize(CilCodedIndexType.HasCustomDebugInformation) + _module.GuidHeapIndexSize);

        public override string ToString()
        {
            return KindGuid.ToString();
        }

        /// <summary>
        /// Gives the blob column's offset from a table structure without needing a row. For
        /// example, a 2-byte coded index and a 4-byte GUID index put it at 6.
        /// </summary>
        public static uint GetBlobValueOffset(CilTableStructure tableStructure)
        {
            return tableStructure.GetCodedIndexSize(CilCodedIndexType.HasCustomDebugInformation) + tableStructure.GuidHeapIndexSize;
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            var parentSize = _module.GetCodedIndexSize(CilCodedIndexType.HasCustomDebugInformation);

            dumpOperation.DeclareRecord(_rowAddress, parentSize, "Parent '" + ParentType + "'");
            dumpOperation.DeclareRecord(_rowAddress + parentSize, _module.GuidHeapIndexSize, "Kind '" + KindGuid.TryDump() + "'");
            dumpOperation.DeclareRecord(_rowAddress + parentSize + _module.GuidHeapIndexSize, _module.BlobHeapIndexSize, "Value");

            // When the module has no hoisted local scopes offset, no blob breakdown is written.
            if (_module.HoistedLocalScopesGuidHeapOffset != null)
            {
                if (Kind == _module.HoistedLocalScopesGuidHeapOffset.GetValueOrDefault())
                    dumpStateMachineHoistedLocalScopes(dumpOperation, BlobValue, ParentType.TableIndex);
            }
            
        }

        /// <summary>
        /// The blob is a compressed length followed by 8-byte entries of start offset and length,
        /// unlike the legacy form's start and inclusive end. For example, start 10 and length 5
        /// print as Start Offset (10) and Length (5).
        /// </summary>
        private void dumpStateMachineHoistedLocalScopes(CilTextDumpOperation dumpOperation, CilAddress blobAddress, uint methodRowIndex)
        {
            dumpOperation.DeclareRecord(blobAddress, blobAddress.ReadCompressedUInt32Size(), "Size");
            var dataSize = blobAddress.ReadCompressedUInt32AndAdvance();
            dumpOperation.DeclareRecord(blobAddress, dataSize, "State Machine Hoisted Local Scopes for Method @Row" + methodRowIndex);

            var address = blobAddress;
            var endAddress = address + dataSize;

            while (address.Offset < endAddress.Offset)
            {
                var startOffset = address.ReadUInt32();
                dumpOperation.DeclareRecord(address, 4, "Start Offset (" + startOffset +")");
                var endOffset = startOffset + (address + 4).ReadUInt32();
                dumpOperation.DeclareRecord(address + 4, 4, "Length (" + (endOffset - startOffset) + ")");
                address.Advance(8);
            }
        }
    }
}
