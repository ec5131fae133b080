/*
 * Validates the leading signature of a PDB file and reads the page size, free page map, pages
 * used, directory length and directory root from fixed offsets. A mismatched signature throws
 * CilFormatException.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyPdbHeader
    {
        public readonly uint PageSize;
        public readonly uint FreePageMap;
        public readonly uint PagesUsed;
        public readonly uint DirectoryLengthInBytes;
        public readonly uint DirectoryRoot;

        public CilLegacyPdbHeader(CilAddress pdbRoot)
        {
            var cursor = pdbRoot;
            
            if (cursor.ReadUInt32() != 0x7263694D)
                throw new CilFormatException("Not a valid Win32 PDB file");

            PageSize = (cursor + 0x20).ReadUInt32();
            FreePageMap = (cursor + 0x24).ReadUInt32();
            PagesUsed = (cursor + 0x28).ReadUInt32();
            DirectoryLengthInBytes = (cursor + 0x2C).ReadUInt32();
            DirectoryRoot = (cursor + 0x34).ReadUInt32();
        }
    }
}
