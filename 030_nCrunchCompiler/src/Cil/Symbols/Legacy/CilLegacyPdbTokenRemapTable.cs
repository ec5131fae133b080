/*
 * Maps a token through an optional table of 4-byte entries indexed by the token's low 24 bits and
 * ORs 0x06000000 into the entry read. Without a table, tokens pass through unchanged.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacyPdbTokenRemapTable
    {
        private readonly CilAddress? _address;

        public CilLegacyPdbTokenRemapTable(CilAddress? address)
        {
            _address = address;
        }

        public uint MapToken(uint token)
        {
            if (_address == null)
                return token;

            return 0x06000000 | ((_address.Value + (token & 0x00FFFFFF)*4).ReadUInt32());
        }
    }
}
