/*
 * Column that holds a coded index. The table structure chooses its width for each coded index
 * type. Copies between widths use the shared dynamic-column logic, except when the value is
 * widened.
 */
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables.ColumnTypes
{
    public class CilCodedIndexColumn : CilDynamicColumn
    {
        public CilCodedIndexType CodedIndexType;
        private int _reservedBits;

        public CilCodedIndexColumn(CilCodedIndexType codedIndex)
        {
            CodedIndexType = codedIndex;
            _reservedBits = CilCodedIndexLookup.LookupCodedIndexInfo(CodedIndexType).ReservedBits;
        }

        public override void CopyData(CilAddress sourceAddress, uint sourceSize, CilAddress targetAddress, uint targetSize)
        {
            // Equal widths and narrowing to 2 bytes go through the base copy. Any other case reads
            // 2 source bytes and writes them as 4, so 0x0123 becomes 0x00000123.
            if (sourceSize == targetSize || targetSize == 2)
            {
                base.CopyData(sourceAddress, sourceSize, targetAddress, targetSize);
                return;
            }

            var value = (uint)sourceAddress.ReadUInt16();
            targetAddress.WriteUInt32(value);
        }

        public override uint GetMaxSize()
        {
            return 4;
        }

        public override uint GetSize(CilTableStructure tableStructure)
        {
            return tableStructure.GetCodedIndexSize(CodedIndexType);
        }
    }
}
