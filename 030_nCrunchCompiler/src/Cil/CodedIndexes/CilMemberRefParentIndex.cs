/*
 * Packs and splits a member-reference parent coded index, with a three-bit parent tag below the
 * row; tag 1 with row 4 gives 33.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes 
{
    public struct CilMemberRefParentIndex
    {
        public readonly uint CodedIndex;

        public CilMemberRefParentIndex(uint codedIndex)
        {
            CodedIndex = codedIndex;
        }

        public CilMemberRefParentIndex(CilMemberRefParentType parentType, uint tableIndex)
        {
            // The row shift must stay in step with the three-bit mask that ParentType reads.
            CodedIndex = (uint)parentType | (tableIndex <<= 3);
        }

        public uint TableIndex => CodedIndex >> 3;

        public CilMemberRefParentType ParentType => (CilMemberRefParentType)(CodedIndex & 0x07);

        /// <summary>
        /// Maps the parent tag onto the TypeDefOrRef kinds; a parent of any other tag falls to the
        /// default branch and never matches.
        /// </summary>
        public bool ParentIsOfType(CilTypeDefOrRefIndexType type)
        {
            switch (ParentType)
            {
                case CilMemberRefParentType.TypeDef:
                    return type == CilTypeDefOrRefIndexType.TypeDef;
                case CilMemberRefParentType.TypeRef:
                    return type == CilTypeDefOrRefIndexType.TypeRef;
                case CilMemberRefParentType.TypeSpec:
                    return type == CilTypeDefOrRefIndexType.TypeSpec;
                default:
                    return false;
            }
        }

        public override string ToString() => ParentType + " Row " + TableIndex;
    }
}
