/*
 * Splits a semantics coded index: bit 0 is the parent tag and the rest the row, so 5 is tag 1, row
 * 2.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilHasSemanticsIndex
    {
        public readonly uint CodedIndex;

        public CilHasSemanticsIndex(uint codedIndex)
        {
            CodedIndex = codedIndex;
        }

        public uint TableIndex => CodedIndex >> 1;

        public CilHasSemanticsType ParentType => (CilHasSemanticsType)(CodedIndex & 0x01);
    }
}
