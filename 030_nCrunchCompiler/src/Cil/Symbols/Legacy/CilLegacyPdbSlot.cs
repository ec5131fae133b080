/*
 * Reads a slot record's fields from fixed offsets past the given address each time a property is
 * accessed, so the struct itself caches nothing.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbSlot
    {
        private readonly CilAddress _address;

        public CilLegacyPdbSlot(CilAddress address)
        {
            _address = address;
        }

        public uint Index => _address.ReadUInt32();
        public uint Typeind => (_address + 4).ReadUInt32();
        public uint Offset => (_address + 8).ReadUInt32();
        public ushort Segment => (_address + 12).ReadUInt16();
        public ushort Flags => (_address + 14).ReadUInt16();
        public CilNullTerminatedString Name => new CilNullTerminatedString(_address + 16);
    }
}
