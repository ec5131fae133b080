/*
 * Turns raw index fields from metadata table rows into values and into addresses in the string,
 * blob, GUID and user-string heaps. The constructor reads the table structure from the metadata
 * heap header and copies out the heap index widths, table row counts and coded index widths. The
 * Read methods then use those widths to read each field as either 2 or 4 bytes. DumpAsText writes
 * the table structure and then walks the blob and string heaps entry by entry.
 */
using System;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    public abstract class CilHeapContainer
    {
        public readonly byte[] RawData;

        public CilMetadataRoot MetadataRoot;
        public readonly CilTableStructure TableStructure;
        public readonly CilTableInfo[] TableInfo;
        public readonly UInt32 StringHeapIndexSize;
        public readonly UInt32 GuidHeapIndexSize;
        public readonly UInt32 BlobHeapIndexSize;

        /// <summary>
        /// Indexed by the numeric value of CilCodedIndexType; each entry is 2 or 4.
        /// </summary>
        readonly UInt32[] _codedIndexSizes;

        public CilHeapContainer(CilMetadataRoot metadataRoot, CilModule parentModule)
        {
            MetadataRoot = metadataRoot;
            RawData = MetadataRoot.MetadataHeapAddress.RawData;

            TableStructure = new CilTableStructure();
            // This header read must come before the size fields below, since they are all copied
            // from it.
            TableStructure.ReadFromMetadataHeapHeader(metadataRoot.MetadataHeapAddress, parentModule);

            StringHeapIndexSize = TableStructure.StringHeapIndexSize;
            BlobHeapIndexSize = TableStructure.BlobHeapIndexSize;
            GuidHeapIndexSize = TableStructure.GuidHeapIndexSize;
            TableInfo = TableStructure.TableInfo;
            _codedIndexSizes = TableStructure.CodedIndexSizes;
        }

        public UInt32 GetTableIndexSize(CilTableId tableId)
        {
            // Row numbers up to 65535 fit in two bytes, so a table of exactly 65536 rows already
            // needs 4-byte indexes.
            if (TableInfo[(Byte)tableId].NumberOfRows >= 65536)
                return 4;

            return 2;
        }

        public UInt32 GetCodedIndexSize(CilCodedIndexType codedIndexType)
        {
            return _codedIndexSizes[(Int32)codedIndexType];
        }

        public CilMetadataToken ReadMetadataToken(CilAddress tokenAddress, CilCodedIndexType codedIndexType)
        {
            if (GetCodedIndexSize(codedIndexType) == 2)
                return new CilMetadataToken(tokenAddress.ReadUInt16());

            return new CilMetadataToken(tokenAddress.ReadUInt32());
        }

        public CilUserString ReadUserString(CilMetadataToken metadataToken)
        {
            // The token's TableIndex is used directly as the byte offset into the user-string
            // heap.
            return new CilUserString(MetadataRoot.UserStringHeapAddress + metadataToken.TableIndex);
        }

        public CilNullTerminatedString ReadString(CilAddress pointerAddress)
        {
            var index = StringHeapIndexSize == 2
                    ? pointerAddress.ReadUInt16()
                    : pointerAddress.ReadUInt32();

            return new CilNullTerminatedString(MetadataRoot.StringHeapAddress + index);
        }

        public CilAddress ReadBlobAsAddress(CilAddress pointerAddress)
        {
            var index = BlobHeapIndexSize == 2
                    ? pointerAddress.ReadUInt16()
                    : pointerAddress.ReadUInt32();

            return MetadataRoot.BlobHeapAddress + index;
        }

        public CilBlob ReadBlob(CilAddress pointerAddress)
        {
            var index = BlobHeapIndexSize == 2
                    ? pointerAddress.ReadUInt16()
                    : pointerAddress.ReadUInt32();

            return new CilBlob(MetadataRoot.BlobHeapAddress + index);
        }

        /// <summary>
        /// Unlike the overload above, this takes an already decoded heap index rather than reading
        /// one.
        /// </summary>
        public CilAddress ReadBlobAsAddress(UInt32 blobHeapIndex)
        {
            return MetadataRoot.BlobHeapAddress + blobHeapIndex;
        }

        public UInt32 ReadGuidHeapOffset(CilAddress pointerAddress)
        {
            var index = GuidHeapIndexSize == 2
                ? pointerAddress.ReadUInt16()
                : pointerAddress.ReadUInt32();

            // GUID indexes count from 1 and each GUID is 16 bytes, so index 1 gives offset 0 and
            // index 3 gives offset 32.
            return (index - 1) * 16;
        }

        public CilGuid ReadGuid(CilAddress pointerAddress)
        {
            return new CilGuid(MetadataRoot.GuidHeapAddress + ReadGuidHeapOffset(pointerAddress));
        }

        public UInt32 ReadTableIndex(CilAddress pointerAddress, CilTableId tableId)
        {
            // Uses the same 65536-row threshold as GetTableIndexSize to choose the field width.
            if (TableInfo[(Byte)tableId].NumberOfRows >= 65536)
                return pointerAddress.ReadUInt32();

            return pointerAddress.ReadUInt16();
        }

        public UInt32 ReadCodedIndex(CilAddress pointerAddress, CilCodedIndexType codedIndexType)
        {
            if (GetCodedIndexSize(codedIndexType) == 2)
                return pointerAddress.ReadUInt16();

            return pointerAddress.ReadUInt32();
        }

        public virtual void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            TableStructure.DumpToText(dumpOperation);

            dumpBlobHeap(dumpOperation);
            dumpStringHeap(dumpOperation);
        }

        void dumpBlobHeap(CilTextDumpOperation dumpOperation)
        {
            var currentAddress = MetadataRoot.BlobHeapAddress;
            var endAddress = MetadataRoot.BlobHeapAddress + MetadataRoot.BlobHeapSize;

            // Each blob is a compressed length prefix followed by that many bytes. The prefix is
            // declared as its own range, and a second range then covers the prefix plus the data.
            // For example, a blob of 3 bytes with a 1-byte prefix gives ranges of 1 and 4 bytes at
            // the same start.
            while (currentAddress.Offset < endAddress.Offset)
            {
                var originalAddress = currentAddress;

                var blobSize = currentAddress.ReadCompressedUInt32AndAdvance();

                dumpOperation.DeclareDataRange(originalAddress, originalAddress.ReadCompressedUInt32Size(), "Size " + blobSize);

                currentAddress.Advance(blobSize);

                // Zero-length blobs are declared only by their size prefix.
                if (blobSize > 0)
                    dumpOperation.DeclareDataRange(originalAddress, currentAddress.Offset - originalAddress.Offset, "Blob @0x" + (originalAddress.Offset - MetadataRoot.BlobHeapAddress.Offset).ToString("X"));
            }
        }

        void dumpStringHeap(CilTextDumpOperation dumpOperation)
        {
            var currentAddress = MetadataRoot.StringHeapAddress;
            var endAddress = MetadataRoot.StringHeapAddress + MetadataRoot.StringHeapSize;

            // Strings sit back to back, each ending in a zero byte, so the walk moves by length
            // plus one. The label gives the entry's offset from the heap start in hex.
            while (currentAddress.Offset < endAddress.Offset)
            {
                var stringReference = new CilNullTerminatedString(currentAddress);

                var stringLength = stringReference.GetLengthInBytes();
                dumpOperation.DeclareDataRange(stringReference.Address, stringLength + 1, "String @0x" + (currentAddress.Offset - MetadataRoot.StringHeapAddress.Offset).ToString("X") + " '" + stringReference.ToString().Replace("'", "\'") + "'");

                currentAddress.Advance(stringLength + 1);
            }
        }
    }
}
