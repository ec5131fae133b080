/*
 * Reads one row of the assembly definition table directly from metadata memory; each property
 * computes a fixed byte offset from the row start and reads again on every call, with nothing
 * cached. ToString joins the fields into display-name text, and GetId hashes that text with FNV64.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilAssemblyName
    {
        private readonly CilAddress rowAddress;
        private readonly CilMetadataStream metadataStream;

        public CilAssemblyName(CilAddress rowAddress, CilMetadataStream metadataStream)
        {
            this.rowAddress = rowAddress;
            this.metadataStream = metadataStream;
        }

        public UInt16 MajorVersion
        {
            // The first 4 bytes of the row are skipped, so the four version fields sit at offsets
            // 4, 6, 8 and 10.
            get { return (rowAddress + 4).ReadUInt16(); }
        }

        public UInt16 MinorVersion
        {
            get { return (rowAddress + 4 + 2).ReadUInt16(); }
        }

        public UInt16 BuildNumber
        {
            get { return (rowAddress + 4 + 2 + 2).ReadUInt16(); }
        }

        public UInt16 RevisionNumber
        {
            get { return (rowAddress + 4 + 2 + 2 + 2).ReadUInt16(); }
        }

        public CilPublicKey PublicKey
        {
            get { return new CilPublicKey(this.metadataStream.ReadBlob(rowAddress + 4 + 2 + 2 + 2 + 2 + 4)); }
        }

        public CilNullTerminatedString Name
        {
            // The offset is 16 plus the blob index width: with 2-byte blob indexes the Name index
            // is read at byte 18, and with 4-byte ones at byte 20.
            get { return this.metadataStream.ReadString(rowAddress + 4 + 2 + 2 + 2 + 2 + 4 + this.metadataStream.BlobHeapIndexSize); }
        }
        public CilNullTerminatedString Culture
        {
            get { return this.metadataStream.ReadString(rowAddress + 4 + 2 + 2 + 2 + 2 + 4 + this.metadataStream.BlobHeapIndexSize + metadataStream.StringHeapIndexSize); }
        }

        public UInt64 GetId()
        {
            var hash = new FNV64();
            new CilString(this.ToString()).Hash(ref hash);
            return hash.Value;
        }

        public override string ToString()
        {
            // An empty culture string prints as "neutral"; the layout is the same as
            // CilAssemblyReference.ToString.
            return Name + ", Version=" + MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + RevisionNumber + ", Culture=" + (Culture.GetLengthInBytes() != 0 ? Culture.ToString() : "neutral") + ", PublicKeyToken=" + PublicKey;
        }
    }
}
