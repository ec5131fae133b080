/*
 * Blob heap index column. Its width is the table structure's blob heap index size, with 4 bytes as
 * the maximum.
 */
namespace nCrunch.Compiler.Cil.Tables.ColumnTypes
{
    public class CilBlobHeapIndexColumn : CilDynamicColumn
    {
        public override uint GetMaxSize()
        {
            return 4;
        }

        public override uint GetSize(CilTableStructure tableStructure)
        {
            return tableStructure.BlobHeapIndexSize;
        }
    }
}
