/*
 * Holds one decoded line-table entry, an instruction offset with begin and end line and column, as
 * filled in by CilLegacyPdbStatementEnumerator.
 */
namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbStatement
    {
        public uint Offset;
        public uint LineBegin;
        public ushort ColumnBegin;
        public uint LineEnd;
        public ushort ColumnEnd;

        public override string ToString()
        {
            return "Offset: " + Offset + "  LineBegin: " + LineBegin + "  LineEnd: " + LineEnd + "  ColBegin: " + ColumnBegin + "  ColEnd: " + ColumnEnd;
        }
    }
}
