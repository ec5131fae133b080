using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// Represents an in-memory layout of .NET CIL header.
    /// </summary>
    public struct CilHeader
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CilHeader"/> structure.
        /// </summary>
        public CilHeader(CilAddress cilHeaderAddress, CilPeHeaders peHeaders)
        {
            // The metadata RVA is stored eight bytes into the runtime header, after the header
            // size and the runtime version fields.
            CilAddress address = cilHeaderAddress + 8;
            CilRelativeVirtualAddress metadataAddress = address.ReadRelativeVirtualAddress(); // at offset 8
            // The stored value is relative to the image base. It has to be mapped through the
            // section headers before it can be read.
            MetadataAddress = metadataAddress.TryConvertToCilAddress(peHeaders).Value;
        }

        /// <summary>
        /// A pointer to the .NET CIL image metadata root.
        /// </summary>
        public CilAddress MetadataAddress;
    }
}
