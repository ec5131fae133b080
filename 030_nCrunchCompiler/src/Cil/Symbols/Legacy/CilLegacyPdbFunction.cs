/*
 * Views a legacy PDB function symbol record in place, reading each field at a fixed offset on
 * demand. It exposes the custom metadata and scope records that follow it as enumerations filtered
 * by record type and bounded by EndPosition.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbFunction
    {
        private readonly CilAddress _address;

        public CilLegacyPdbFunction(CilAddress address)
        {
            _address = address;
        }

        public uint Parent => _address.ReadUInt32();
        public uint EndPosition => (_address + 4).ReadUInt32();
        public uint Next => (_address + 8).ReadUInt32();
        public uint DebugStart => (_address + 16).ReadUInt32();
        public uint DebugEnd => (_address + 20).ReadUInt32();
        public uint Token => (_address + 24).ReadUInt32();
        public uint Offset => (_address + 28).ReadUInt32();
        public ushort Segment => (_address + 32).ReadUInt16();
        /// <summary>
        /// Segment fills the high 32 bits and Offset the low ones; for example, segment 1 and
        /// offset 0x10 give 0x100000010.
        /// </summary>
        public ulong SegmentOffset => ((ulong)Segment << 32) | Offset;
        public CilNullTerminatedString Name => new CilNullTerminatedString(_address + 37);

        private CilAddress NextRecordAddress
        {
            get
            {
                // The uint16 length sits 4 bytes before _address and counts the bytes after
                // itself. The next record therefore starts at _address - 4 + 2 + length, so a
                // length of 60 gives _address + 58.
                var length = (_address - 4).ReadUInt16();
                return _address + length - 2;
            }
        }

        public CilLegacySymbolRecordEnumerable<CilLegacyPdbCustomMetadataRecordSet> CustomMetadataSets =>
            new CilLegacySymbolRecordEnumerable<CilLegacyPdbCustomMetadataRecordSet>(
                NextRecordAddress, 
                EndPosition, 
                type => type == 0x404,
                address => new CilLegacyPdbCustomMetadataRecordSet(address));

        public CilLegacySymbolRecordEnumerable<CilLegacyPdbScope> Scopes =>
            new CilLegacySymbolRecordEnumerable<CilLegacyPdbScope>(
                NextRecordAddress,
                EndPosition,
                type => type == 0x1103,
                address => new CilLegacyPdbScope(address));

        public override string ToString()
        {
            return Name.ToString();
        }
    }
}
