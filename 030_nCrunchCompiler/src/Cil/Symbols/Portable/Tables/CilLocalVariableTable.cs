/*
 * Turns each row address of the portable LocalVariable table into a CilLocalVariable bound to the
 * owning module, ignoring the row index.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public class CilLocalVariableTable : CilTable<CilLocalVariable, CilPortableSymbolsModule>
    {
        public CilLocalVariableTable(CilPortableSymbolsModule module, CilTableInfo tableInfo) : base(module, tableInfo) { }

        protected override CilLocalVariable ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilLocalVariable(Module, rowAddress);
        }
    }
}
