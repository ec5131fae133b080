using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.FileStructure
{
    /// <summary>
    /// The CLI header (ECMA-335 II.25.3.3) that the PE CLR runtime header directory points at,
    /// read and written in place.
    /// </summary>
    public struct CliHeader
    {
        public readonly CilAddress Address;

        private readonly CilPeHeaders _peHeaders;

        public CliHeader(CilAddress cliHeaderAddress, CilPeHeaders peHeaders)
        {
            Address = cliHeaderAddress;
            _peHeaders = peHeaders;
        }

        /// <summary>
        /// Offsets 8, 24, 32 and 48 hold the RVAs of the metadata, the managed resources, the
        /// strong name signature and the vtable fixups; they are remapped when the file layout
        /// changes.
        /// </summary>
        public void MapRvas(CilManipulatedFileContent fileContent)
        {
            fileContent.TryMapSourceRVAPointerToTargetRVA(Address + 8);
            fileContent.TryMapSourceRVAPointerToTargetRVA(Address + 24);
            fileContent.TryMapSourceRVAPointerToTargetRVA(Address + 32);
            fileContent.TryMapSourceRVAPointerToTargetRVA(Address + 48);
        }

        public CilAddress MetadataAddress
        {
            get
            {
                var metadataAddress = (Address + 8).ReadRelativeVirtualAddress().TryConvertToCilAddress(_peHeaders);
                if (metadataAddress == null)
                    throw new CilFormatException("CLI header points at no metadata.  This is not a valid assembly");

                return metadataAddress.Value;
            }
        }

        public uint MetadataSize
        {
            get { return (Address + 12).ReadUInt32(); }
            set { (Address + 12).WriteUInt32(value); }
        }

        public CilRuntimeFlags Flags
        {
            get { return (CilRuntimeFlags) (Address + 16).ReadUInt32(); }
            set { (Address + 16).WriteUInt32((uint) value); }
        }

        public uint EntryPointToken => (Address + 20).ReadUInt32();

        public CilRelativeVirtualAddress ResourcesAddress => (Address + 24).ReadRelativeVirtualAddress();

        public uint ResourcesSize => (Address + 28).ReadUInt32();

        public CilRelativeVirtualAddress StrongNameSignatureAddress
        {
            get { return (Address + 32).ReadRelativeVirtualAddress(); }
            set { (Address + 32).WriteRelativeVirtualAddress(value); }
        }

        public uint StrongNameSignatureSize
        {
            get { return (Address + 36).ReadUInt32(); }
            set { (Address + 36).WriteUInt32(value); }
        }
    }
}
