/*
 * Packs and splits a custom-debug-information-owner coded index, with a five-bit parent tag below
 * the row. Tag 1 with row 3 gives 97, and TableIndex and ParentType read back 3 and 1.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilHasCustomDebugInformationCodedIndex
    {
        public readonly uint CodedIndex;

        public CilHasCustomDebugInformationCodedIndex(uint codedIndex)
        {
            CodedIndex = codedIndex;
        }

        public CilHasCustomDebugInformationCodedIndex(CilHasCustomDebugInformationParentType parentType, uint tableIndex)
        {
            CodedIndex = (uint)parentType | (tableIndex <<= 5);
        }

        public uint TableIndex => CodedIndex >> 5;

        public CilHasCustomDebugInformationParentType ParentType => (CilHasCustomDebugInformationParentType)(CodedIndex & 0x1f);

        public override string ToString() => ParentType + ":" + TableIndex;
    }
}
