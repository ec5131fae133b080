namespace nCrunch.Compiler.Cil.CodedIndexes
{
    public struct CilMethodDefOrRefCodedIndex
    {

        public readonly uint CodedIndex;

        public CilMethodDefOrRefCodedIndex(uint codedIndex)
        {
            CodedIndex = codedIndex;
        }

        public CilMethodDefOrRefCodedIndex(CilMethodDefOrRefType parentType, uint tableIndex)
        {
            // Only bit 0 is kept for the tag when reading back, which holds every method-def-or-ref
            // tag clear of the row bits.
            CodedIndex = (uint)parentType | (tableIndex << 1);
        }


        public uint TableIndex => CodedIndex >> 1;

        public CilMethodDefOrRefType ParentType => (CilMethodDefOrRefType)(CodedIndex & 0x01);

    }
}
