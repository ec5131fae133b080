/*
 * Reads one row of the assembly reference table from metadata memory, computing each field's
 * offset from the row start on every access. The row keeps its 1-based TableRowIndex so that
 * CilAssemblyRefTable can map it back to its cached stream. GetId hashes the same display-name
 * text that CilAssemblyName builds, so ids from the two types are compared on the same text.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilAssemblyReference
    {
        private readonly CilAddress rowAddress;
        public uint TableRowIndex;
        private readonly CilMetadataStream metadataStream;

        public CilAssemblyReference(CilAddress rowAddress, uint tableRowIndex, CilMetadataStream metadataStream)
        {
            this.rowAddress = rowAddress;
            this.TableRowIndex = tableRowIndex;
            this.metadataStream = metadataStream;
        }

        public UInt16 MajorVersion
        {
            // Unlike the assembly definition row, the version fields here begin at offset 0.
            get { return rowAddress.ReadUInt16(); }
        }

        public UInt16 MinorVersion
        {
            get { return (rowAddress + 2).ReadUInt16(); }
        }

        public UInt16 BuildNumber
        {
            get { return (rowAddress + 2 + 2).ReadUInt16(); }
        }

        public UInt16 RevisionNumber
        {
            get { return (rowAddress + 2 + 2 + 2).ReadUInt16(); }
        }

        public CilPublicKey PublicKey
        {
            get { return new CilPublicKey(this.metadataStream.ReadBlob(rowAddress + 2 + 2 + 2 + 2 + 4)); }
        }

        public CilNullTerminatedString Name
        {
            // Name follows four 2-byte version fields, a 4-byte field and the blob index; with a
            // 4-byte blob index it is read at offset 16.
            get { return this.metadataStream.ReadString(rowAddress + 2 + 2 + 2 + 2 + 4 + this.metadataStream.BlobHeapIndexSize); }
        }
        public CilNullTerminatedString Culture
        {
            get { return this.metadataStream.ReadString(rowAddress + 2 + 2 + 2 + 2 + 4 + this.metadataStream.BlobHeapIndexSize + metadataStream.StringHeapIndexSize); }
        }

        public UInt64 GetId()
        {
            var hash = new FNV64();
            new CilString(this.ToString()).Hash(ref hash);
            return hash.Value;
        }

        public override string ToString()
        {
            // An empty culture is written as "neutral".
            return Name + ", Version=" + MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + RevisionNumber + ", Culture=" + (Culture.GetLengthInBytes() != 0 ? Culture.ToString() : "neutral") + ", PublicKeyToken=" + PublicKey;
        }
    }
}
