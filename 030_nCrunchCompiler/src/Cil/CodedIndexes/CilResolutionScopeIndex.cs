/*
 * Packs and splits a resolution-scope coded index, with a two-bit scope tag below the row; scope 2
 * with row 5 gives 22.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilResolutionScopeIndex
    {
        public readonly uint CodedIndex;

        public CilResolutionScopeIndex(uint codedIndex)
        {
            CodedIndex = codedIndex;
        }

        public CilResolutionScopeIndex(CilResolutionScopeType scopeType, uint tableIndex)
        {
            CodedIndex = (uint) scopeType | (tableIndex <<= 2);
        }

        public uint TableIndex => CodedIndex >> 2;

        public CilResolutionScopeType ScopeType => (CilResolutionScopeType) (CodedIndex & 0x03);
    }
}
