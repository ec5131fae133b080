/*
 * Maps a virtual address to a location in the image by scanning a table of 40-byte section headers
 * from a stored address, finding the section whose range holds it, and rebasing by that section's
 * raw-data offset.
 */
namespace nCrunch.Compiler.Cil
{
    public struct CilSectionHeaders
    {
        private CilAddress sectionHeadersAddress;
        private uint sectionHeaderCount;
        public CilSectionHeaders(CilAddress sectionHeadersAddress, uint sectionHeaderCount)
        {
            this.sectionHeadersAddress = sectionHeadersAddress;
            this.sectionHeaderCount = sectionHeaderCount;
        }

        public CilAddress ConvertVirtualAddressToCilAddress(uint virtualAddress)
        {
            CilAddress header = sectionHeadersAddress;
            // Headers are checked in table order and the first match wins; a count of zero goes
            // straight to the exception.
            for (int index = 0; index < sectionHeaderCount; index++)
            {
                uint sectionVirtualAddress;
                CilAddress fieldAddress = header + 12;
                sectionVirtualAddress = fieldAddress.ReadUInt32();
                fieldAddress = header + 16;
                uint sizeOfRawData = fieldAddress.ReadUInt32();
                if (virtualAddress >= sectionVirtualAddress)
                {
                    // The range is half-open, so an address equal to the section start plus its
                    // raw size misses this section.
                    if (virtualAddress < sectionVirtualAddress + sizeOfRawData)
                    {
                        fieldAddress = header + 20;
                        uint pointerToRawData = fieldAddress.ReadUInt32();
                        // For example, virtual address 0x2050 in a section starting at 0x2000 with
                        // raw data at 0x400 gives offset 0x450.
                        return sectionHeadersAddress.Goto(virtualAddress + pointerToRawData - sectionVirtualAddress);
                    }
                }
                header += 40;
            }
            // Thrown when no section's range holds the address.
            throw new CilFormatException(string.Concat(u.fu(1611089850), virtualAddress));
        }
    }
}
