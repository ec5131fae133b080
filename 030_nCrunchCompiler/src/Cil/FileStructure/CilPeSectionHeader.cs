using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.FileStructure
{
    /// <summary>
    /// One 40-byte entry of the PE section table, read and written in place.
    /// </summary>
    public struct CilPeSectionHeader
    {
        public const uint SizeInBytes = 40;

        public readonly CilAddress Address;

        public CilPeSectionHeader(CilAddress address)
        {
            Address = address;
        }

        public uint VirtualSize
        {
            get { return (Address + 8).ReadUInt32(); }
            set { (Address + 8).WriteUInt32(value); }
        }

        public uint VirtualAddress
        {
            get { return (Address + 12).ReadUInt32(); }
            set { (Address + 12).WriteUInt32(value); }
        }

        public uint SizeOfRawData
        {
            get { return (Address + 16).ReadUInt32(); }
            set { (Address + 16).WriteUInt32(value); }
        }

        public uint PointerToRawData
        {
            get { return (Address + 20).ReadUInt32(); }
            set { (Address + 20).WriteUInt32(value); }
        }

        public uint Characteristics => (Address + 36).ReadUInt32();

        public bool ContainsCode => (Characteristics & 0x00000020) != 0;

        public bool ContainsInitializedData => (Characteristics & 0x00000040) != 0;

        /// <summary>
        /// Only the bytes stored in the file count; the zero-filled rest of a larger virtual size
        /// has no file position.
        /// </summary>
        public bool ContainsRva(uint rva)
        {
            return rva >= VirtualAddress && rva < VirtualAddress + SizeOfRawData;
        }
    }
}
