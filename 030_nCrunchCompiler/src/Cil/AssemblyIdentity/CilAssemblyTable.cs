using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    /// <summary>
    /// Exposes the assembly table's rows as assembly names. One name key, built from the table
    /// address and module, is shared by every row the table resolves, and DumpAsText writes each
    /// row in table order.
    /// </summary>
    public class CilAssemblyTable : CilTable<CilAssemblyName, CilModule>
    {
        private readonly CilAssemblyNameKey _assemblyNameKey;

        public CilAssemblyTable(CilModule module, CilTableInfo tableInfo): base(module, tableInfo)
        {
            _assemblyNameKey = new CilAssemblyNameKey(TableInfo.TableAddress, module);
        }

        protected override CilAssemblyName ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilAssemblyName(rowAddress, Module, _assemblyNameKey);
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            foreach (var name in this)
                name.DumpAsText(dumpOperation);
        }
    }
}
