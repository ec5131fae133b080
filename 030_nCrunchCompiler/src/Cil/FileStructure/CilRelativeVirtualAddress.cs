using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.FileStructure
{
    /// <summary>
    /// An address as the loaded image sees it. It is turned into a file position through the
    /// section headers.
    /// </summary>
    public struct CilRelativeVirtualAddress
    {
        public readonly uint Address;

        public CilRelativeVirtualAddress(uint address)
        {
            Address = address;
        }

        /// <summary>
        /// Null when the address lies in no section's raw data, which includes the null address 0.
        /// </summary>
        public CilAddress? TryConvertToCilAddress(CilPeHeaders peHeaders)
        {
            if (Address == 0)
                return null;

            return peHeaders.TryConvertRvaToCilAddress(Address);
        }

        public override string ToString()
        {
            return "RVA 0x" + Address.ToString("X");
        }
    }
}
