/*
 * Splits a type-or-method-def coded index: bit 0 is the owner tag and the rest the row, so 7 is
 * tag 1, row 3.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilTypeOrMethodDefCodedIndex
    {
        private readonly uint _codedIndex;

        public CilTypeOrMethodDefCodedIndex(uint codedIndex)
        {
            _codedIndex = codedIndex;
        }

        public uint TableIndex => _codedIndex >> 1;

        public CilTypeOrMethodDefIndexType ScopeType => (CilTypeOrMethodDefIndexType) (_codedIndex & 0x01);

    }
}
