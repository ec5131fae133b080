/*
 * Exposes the FieldRVA table. For text dumps, it labels each row's two columns and marks where
 * each field's data lies in the image.
 */
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilFieldRvaTable : CilTable<CilFieldRva, CilModule>
    {
        public CilFieldRvaTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        protected override CilFieldRva ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilFieldRva(rowAddress, Module);
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            foreach (var fieldRva in this)
            {
                // The record spans the full row size. The cursor then labels the 4-byte RVA and
                // the Field index, in layout order.
                var rowDataCursor = dumpOperation.DeclareRecord(fieldRva.Address, TableInfo.SizePerRowInBytes, "Field RVA Row '" + fieldRva.FieldDefinition + "'");

                rowDataCursor.DeclareDataRange(4, "RVA");
                rowDataCursor.DeclareDataRange(Module.GetTableIndexSize(CilTableId.Field), "Field table index");

                // Only one byte is declared at the data location, because the row holds the data's
                // address but not its length.
                dumpOperation.DeclareDataRange(fieldRva.Rva.TryConvertToCilAddress(Module.PeHeaders).Value, 1, "Data for field '" + fieldRva.FieldDefinition + "'");
            }
        }
    }
}
