/*
 * Packs and splits a custom-attribute-owner coded index. The low five bits hold the parent tag and
 * the rest the row, so tag 2 with row 7 gives 7 << 5 | 2 = 226.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilHasCustomAttributeCodedIndex
    {
        public readonly uint CodedIndex;

        public CilHasCustomAttributeCodedIndex(uint codedIndex)
        {
            CodedIndex = codedIndex;
        }

        public CilHasCustomAttributeCodedIndex(CilHasCustomAttributeParentType parentType, uint tableIndex)
        {
            CodedIndex = (uint)parentType | (tableIndex <<= 5);
        }

        public uint TableIndex => CodedIndex >> 5;

        public CilHasCustomAttributeParentType ParentType => (CilHasCustomAttributeParentType)(CodedIndex & 0x1f);

        public override string ToString() => ParentType + ":" + TableIndex;
    }
}
