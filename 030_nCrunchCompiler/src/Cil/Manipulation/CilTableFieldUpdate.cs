/*
 * An immutable description of one metadata cell change: the table, the row index, the column index
 * and the new value to store there.
 */
using nCrunch.Compiler.Cil.Tables;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public struct CilTableFieldUpdate
    {
        public readonly CilTableId TableId;
        public readonly uint RowIndex;
        public readonly int ColumnIndex;
        public readonly uint NewValue;

        public CilTableFieldUpdate(CilTableId table, uint rowIndex, int columnIndex, uint newValue)
        {
            TableId = table;
            RowIndex = rowIndex;
            ColumnIndex = columnIndex;
            NewValue = newValue;
        }
    }
}
