/*
 * Reads the fields of one Assembly metadata table row straight from module memory at a row
 * address, parsing nothing up front. Fixed-width columns sit at constant offsets. The heap-index
 * columns after PublicKeyDelta shift with the module's blob and string index sizes, so the Name
 * and Culture offsets are computed on each call. The public key token comes from the
 * CilAssemblyNameKey given at construction, and GetId hashes the display name that FullName
 * builds.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public struct CilAssemblyName
    {
        /// <summary>
        /// Offset of the public key column: 4 bytes of HashAlgId, four 2-byte version parts and 4
        /// bytes of Flags, 16 in all.
        /// </summary>
        public const uint PublicKeyDelta = 4 + 2 + 2 + 2 + 2 + 4;

        private readonly CilAddress _rowAddress;
        private readonly CilModule _module;
        private readonly CilAssemblyNameKey _key;




        public CilAssemblyName(CilAddress rowAddress, CilModule module, CilAssemblyNameKey key)
        {
            _rowAddress = rowAddress;
            _module = module;
            _key = key;
        }





        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            dumpOperation.DeclareDataRange(_rowAddress, 4, "HashAlgId", false);
            dumpOperation.DeclareDataRange(_rowAddress + 4, 2, "MajorVersion", false);
            dumpOperation.DeclareDataRange(_rowAddress + 4 + 2, 2, "MinorVersion", false);
            dumpOperation.DeclareDataRange(_rowAddress + 4 + 2 + 2, 2, "BuildNumber", false);
            dumpOperation.DeclareDataRange(_rowAddress + 4 + 2 + 2 + 2, 2, "RevisionNumber", false);
            dumpOperation.DeclareDataRange(_rowAddress + 4 + 2 + 2 + 2 + 2, 4, "Flags", false);
            dumpOperation.DeclareDataRange(_rowAddress + PublicKeyDelta, _module.BlobHeapIndexSize, "Public key (blob index)", false);
            var publicKeyData = _module.ReadBlobAsAddress(_rowAddress + PublicKeyDelta);
            // The declared range covers the compressed length prefix plus the key bytes it counts.
            // A one-byte prefix holding 100 gives a range of 101 bytes.
            dumpOperation.DeclareDataRange(publicKeyData, publicKeyData.ReadCompressedUInt32() + publicKeyData.ReadCompressedUInt32Size(), "Assembly public key", false);
            dumpOperation.DeclareDataRange(_rowAddress + PublicKeyDelta + _module.BlobHeapIndexSize, _module.StringHeapIndexSize, "Name", false);
            dumpOperation.DeclareDataRange(_rowAddress + PublicKeyDelta + _module.BlobHeapIndexSize + _module.StringHeapIndexSize, _module.StringHeapIndexSize, "Culture", false);
        }




        public ushort MajorVersion => (_rowAddress + 4).ReadUInt16();

        public ushort MinorVersion => (_rowAddress + 4 + 2).ReadUInt16();

        public ushort BuildNumber => (_rowAddress + 4 + 2 + 2).ReadUInt16();

        public ushort RevisionNumber => (_rowAddress + 4 + 2 + 2 + 2).ReadUInt16();

        public CilAssemblyAttributes Flags
        {
            get { return (CilAssemblyAttributes) (_rowAddress + 4 + 2 + 2 + 2 + 2).ReadUInt32(); }
            // Writes into the module's row bytes, so later reads of this row see the new flags.
            set { (_rowAddress + 4 + 2 + 2 + 2 + 2).WriteUInt32((uint) value); }
        }

        public CilBlob PublicKeyBlob => new CilBlob(_module.ReadBlobAsAddress(_rowAddress + PublicKeyDelta));

        public CilNullTerminatedString Name => _module.ReadString(_rowAddress + PublicKeyDelta + _module.BlobHeapIndexSize);

        public CilNullTerminatedString Culture => _module.ReadString(_rowAddress + PublicKeyDelta + _module.BlobHeapIndexSize + _module.StringHeapIndexSize);

        public CilPublicKeyToken PublicKeyToken => _key.GetPrimaryAssemblyPublicKeyToken();

        public Version SemanticVersion => new Version(MajorVersion, MinorVersion, BuildNumber, RevisionNumber);

        /// <summary>
        /// Hashes the whole display text from FullName with the fixed seed, unlike CilAssemblyId,
        /// which hashes each field separately.
        /// </summary>
        public ulong GetId()
        {
            var name = new CilString(FullName);

            var hash = new FNV64(2166136261UL);

            name.Hash(ref hash);

            return hash.Value;
        }

        public string FullName =>
            Name + ", Version=" + MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + RevisionNumber +
            ", Culture=" +
            (Culture.GetLengthInBytes() == 0 ? "neutral" : Culture.ToString()) + ", PublicKeyToken=" +
            PublicKeyToken;
    }
}
