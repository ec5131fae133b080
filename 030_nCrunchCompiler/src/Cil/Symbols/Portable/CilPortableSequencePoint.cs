/*
 * Holds one decoded sequence point: IL offset, start line and column, line and column spans, and
 * document row.
 */
namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public struct CilPortableSequencePoint
    {
        public uint Offset;
        public uint Lines;
        public int Columns;
        public uint StartLine;
        public uint StartColumn;
        public uint DocumentTableRowIndex;

        public bool IsHiddenSequencePoint => StartLine == CilSequencePoint.DebugIgnore;
    }
}
