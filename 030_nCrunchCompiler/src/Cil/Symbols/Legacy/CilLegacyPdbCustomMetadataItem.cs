/*
 * Reads one legacy custom metadata item in place. The kind is the byte at offset 1, and the size
 * is the uint32 at the next 4-byte boundary after it.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbCustomMetadataItem
    {
        public readonly CilAddress Address;

        public CilLegacyPdbCustomMetadataItem(CilAddress address)
        {
            Address = address;
        }

        public CilLegacyPdbCustomMetadataItemKind Kind => (CilLegacyPdbCustomMetadataItemKind)(Address + 1).ReadByte();

        /// <summary>
        /// The size covers the whole item, so the enumerator adds it to Address to reach the next
        /// one.
        /// </summary>
        public uint SizeInBytes
        {
            get
            {
                var cursor = Address + 1;
                cursor = cursor.AlignToMultipleOf4();
                return cursor.ReadUInt32();
            }
        }

        public override string ToString()
        {
            return "[" + Kind + ":" + SizeInBytes + "]";
        }
    }
}
