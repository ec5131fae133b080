/*
 * Splits a custom attribute type coded index: the low three bits give the parent kind and the rest
 * the row, so 0x1B is kind 3, row 3.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilCustomAttributeTypeCodedIndex
    {
        private readonly uint _codedIndex;

        public CilCustomAttributeTypeCodedIndex(uint codedIndex)
        {
            _codedIndex = codedIndex;
        }

        public uint TableIndex => _codedIndex >> 3;

        public CilCustomAttributeTypeType ParentType => (CilCustomAttributeTypeType) (_codedIndex & 0x07);
    }
}
