/*
 * Parses the PDB DBI stream header. It checks two fixed leading values, then reads the module info
 * records that follow the 64-byte header. It sums the substream sizes after them to find the debug
 * header, whose first uint16 becomes TokenRemapTableStreamIndex.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyPdbDbiStream
    {
        public readonly List<CilLegacyPdbModuleInfo> ModuleInfo;
        public readonly ushort TokenRemapTableStreamIndex;

        public CilLegacyPdbDbiStream(CilAddress address, uint totalStreamCount)
        {
            if (address.ReadInt32() != -1 || (address + 4).ReadUInt32() != 19990903)
                throw new CilFormatException("PDB DBI stream corrupt or unsupported");

            var startOfRecord = address + 64;
            // The module info length is read at offset 24; for example, 0x100 means the records
            // run from offset 64 up to 320.
            var endOfModuleInfo = startOfRecord + (address + 24).ReadUInt32();

            ModuleInfo = new List<CilLegacyPdbModuleInfo>((int)totalStreamCount);

            while (startOfRecord.Offset < endOfModuleInfo.Offset)
            {
                ModuleInfo.Add(CilLegacyPdbModuleInfo.ReadModuleInfoAndAdvance(ref startOfRecord));
            }

            var sectionContributionSize = (address + 28).ReadUInt32();
            var sectionMapSize = (address + 32).ReadUInt32();
            var fileInfoSize = (address + 36).ReadUInt32();
            var typeServerMapSize = (address + 40).ReadUInt32();
            var ecSubstreamSize = (address + 52).ReadUInt32();
            var debugHeaderAddress = endOfModuleInfo + sectionContributionSize + sectionMapSize + fileInfoSize + typeServerMapSize + ecSubstreamSize + 4 + 4 + 4; // skip Images and Optional Debug Header info

            // If that address is not valid, TokenRemapTableStreamIndex stays 0.
            if (debugHeaderAddress.IsValid())
                TokenRemapTableStreamIndex = debugHeaderAddress.ReadUInt16();
        }
    }
}
