/*
 * Reads a scope record in place from a CilAddress that points at its body, four bytes past the
 * record's length and type header. It exposes the records that follow it, up to EndPosition and
 * filtered by type, as lazy enumerations.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbScope
    {
        private readonly CilAddress _address;

        public CilLegacyPdbScope(CilAddress address)
        {
            _address = address;
        }

        public uint Parent => _address.ReadUInt32();
        public uint EndPosition => (_address + 4).ReadUInt32();
        public uint Length => (_address + 8).ReadUInt32();
        public uint Offset => (_address + 12).ReadUInt32();
        public ushort Segment => (_address + 16).ReadUInt16();
        public CilNullTerminatedString Name => new CilNullTerminatedString(_address + 18);

        private CilAddress NextRecordAddress
        {
            get
            {
                // The record length sits in the header four bytes before _address and counts from
                // the type field, so the next record starts at _address - 4 + 2 + length; with a
                // length of 32 that is _address + 30.
                var recordLength = (_address - 4).ReadUInt16();
                return _address + (recordLength - 2);
            }
        }

        /// <summary>
        /// Nested 0x1103 records are jumped over whole by the enumerator, so only direct children
        /// are yielded here and by the other two ranges.
        /// </summary>
        public CilLegacySymbolRecordEnumerable<CilLegacyPdbScope> NestedScopes => new CilLegacySymbolRecordEnumerable<CilLegacyPdbScope>(NextRecordAddress, EndPosition, type => type == 0x1103, address => new CilLegacyPdbScope(address));
        public CilLegacySymbolRecordEnumerable<CilNullTerminatedString> UsedNamespaces => new CilLegacySymbolRecordEnumerable<CilNullTerminatedString>(NextRecordAddress, EndPosition, type => type == 0x1124, address => new CilNullTerminatedString(address));
        public CilLegacySymbolRecordEnumerable<CilLegacyPdbSlot> Slots => new CilLegacySymbolRecordEnumerable<CilLegacyPdbSlot>(NextRecordAddress, EndPosition, type => type == 0x1120, address => new CilLegacyPdbSlot(address));

        public override string ToString()
        {
            return "[" + Offset + ", " + Length + "]";
        }
    }
}
