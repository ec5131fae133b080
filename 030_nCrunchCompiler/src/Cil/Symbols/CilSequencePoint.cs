/*
 * Describes one source span in a symbol document: start and end line and column plus a document
 * id. Equality looks only at start line, start column and document, so two points that differ only
 * in their end positions compare equal.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols
{
    public struct CilSequencePoint
    {
        public static readonly CilSequencePoint Null = new CilSequencePoint();

        public uint StartLine;
        public uint EndLine;
        public uint StartColumn;
        public uint EndColumn;
        public ulong DocumentId;

        public const uint DebugIgnore = 0xFEEFEE;

        /// <summary>
        /// True for the DebugIgnore marker and for line zero, which includes the all-zero Null
        /// value.
        /// </summary>
        public bool IsIrrelevant => StartLine == DebugIgnore || StartLine == 0;

        public override string ToString()
        {
            return "[" + DocumentId + ": Line = " + StartLine + ", EndLine = " + EndLine + ", Col = " + StartColumn + ", EndCol = " + EndColumn + "]";
        }

        public override bool Equals(object obj)
        {
            if (!(obj is CilSequencePoint))
                return false;

            var other = (CilSequencePoint) obj;

            return other.StartLine == StartLine &&
                   other.StartColumn == StartColumn &&
                   other.DocumentId == DocumentId;
        }
    }
}
