/*
 * Splits a constant-owner coded index into a two-bit parent tag and the row above it, so 9 is tag
 * 1, row 2.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilHasConstantIndex
    {
        private readonly uint _codedIndex;

        public CilHasConstantIndex(uint codedIndex)
        {
            _codedIndex = codedIndex;
        }

        public uint TableIndex => _codedIndex >> 2;

        public CilHasConstantIndexType Parent => (CilHasConstantIndexType) (_codedIndex & 0x03);

    }
}
