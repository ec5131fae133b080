/*
 * Describes one metadata table as an ordered list of columns and sums their widths to get the size
 * of a row.
 */
namespace nCrunch.Compiler.Cil.Tables
{
    public class CilTableColumnSet
    {
        public CilTableId TableId;
        public CilTableColumn[] Columns;
        
        public CilTableColumnSet(CilTableId tableId, params CilTableColumn[] columns)
        {
            TableId = tableId;
            Columns = columns;
        }

        /// <summary>
        /// Example: a 2-byte column, a 4-byte column and a string index under a structure with
        /// 2-byte string indexes give 8. GetMaxTableRowSize gives 10, because the string index's
        /// maximum is 4.
        /// </summary>
        public uint GetTableRowSize(CilTableStructure tableStructure)
        {
            uint size = 0;
            for (int i = 0; i < Columns.Length; i++)
                size += Columns[i].GetSize(tableStructure);

            return size;
        }

        public uint GetMaxTableRowSize()
        {
            uint size = 0;
            for (int i = 0; i < Columns.Length; i++)
                size += Columns[i].GetMaxSize();

            return size;
        }

        public override string ToString()
        {
            return TableId.ToString();
        }
    }
}
