/*
 * Reads one module info record of the DBI stream and moves the caller's address to the start of
 * the next record.
 */
using nCrunch.Compiler.Cil.Utility;
using System;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbModuleInfo
    {
        public UInt16 StreamIndex;
        public UInt32 cbSyms;
        public UInt32 cbOldLines;
        public UInt32 cbLines;

        public static CilLegacyPdbModuleInfo ReadModuleInfoAndAdvance(ref CilAddress address)
        {
            var result = new CilLegacyPdbModuleInfo {
                StreamIndex = (address + 0x22).ReadUInt16(),
                cbSyms = (address + 0x24).ReadUInt32(),
                cbOldLines = (address + 0x28).ReadUInt32(),
                cbLines = (address + 0x2C).ReadUInt32()
            };

            // Each name size includes its terminator. For example, names of 5 and 7 bytes give 6
            // and 8, so the address moves 0x40 + 14 = 78 bytes and then aligns up to 80.
            var moduleNameSize = (address + 0x40).ReadNullTerminatedStringSizeInBytes() + 1;
            var objectFileNameSize = (address + 0x40 + moduleNameSize).ReadNullTerminatedStringSizeInBytes() + 1;
            address.Advance(0x40 + moduleNameSize + objectFileNameSize);
            address = address.AlignToMultipleOf4();
            return result;
        }
    }
}
