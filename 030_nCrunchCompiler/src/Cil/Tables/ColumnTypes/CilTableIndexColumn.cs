/*
 * Column that holds a row index into one table. The table structure sets its width for that table
 * id, with 4 bytes as the maximum.
 */
namespace nCrunch.Compiler.Cil.Tables.ColumnTypes
{
    public class CilTableIndexColumn : CilDynamicColumn
    {
        public CilTableId TableId;

        public CilTableIndexColumn(CilTableId tableId)
        {
            TableId = tableId;
        }

        public override uint GetMaxSize()
        {
            return 4;
        }

        public override uint GetSize(CilTableStructure tableStructure)
        {
            return tableStructure.GetTableIndexSize(TableId);
        }
    }
}
