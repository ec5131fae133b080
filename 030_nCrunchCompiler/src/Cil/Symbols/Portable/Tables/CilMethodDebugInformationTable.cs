/*
 * Turns each row address of the portable MethodDebugInformation table into a
 * CilMethodDebugInformation bound to the owning module; the row index is not used.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Symbols;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public class CilMethodDebugInformationTable : CilTable<CilMethodDebugInformation, CilPortableSymbolsModule>
    {
        public CilMethodDebugInformationTable(CilPortableSymbolsModule module, CilTableInfo tableInfo) : base(module, tableInfo) { }

        protected override CilMethodDebugInformation ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilMethodDebugInformation(rowAddress, Module);
        }
    }
}
