/*
 * Parses a name table stream into a map from each nonzero offset in its string buffer to the
 * null-terminated string stored at that offset. A leading magic value is checked first, and a
 * mismatch throws CilFormatException.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyPdbNameStream
    {
        public readonly Dictionary<uint, string> NamesById;

        public CilLegacyPdbNameStream(CilAddress address)
        {
            var magic = address.ReadUInt32();
            if (magic != 0xEFFEEFFE)
                throw new CilFormatException("PDB name stream is corrupt or unsupported");

            var bufferSize = (address + 8).ReadUInt32();
            var bufferStart = address + 12;
            var entryCount = (address + 12 + bufferSize).ReadUInt32();

            // The entry list starts after the 4-byte count that follows the buffer, hence 16
            // rather than 12.
            var startOfEntryList = address + 16 + bufferSize;

            NamesById = new Dictionary<uint, string>((int)entryCount);
            for (var i = 0; i < entryCount; i++)
            {
                var entryOffset = startOfEntryList.ReadUInt32AndAdvance();
                if (entryOffset > 0)
                    NamesById[entryOffset] = new CilNullTerminatedString(bufferStart + entryOffset).ToString();
            }
        }

    }
}
