/*
 * Turns each row address of the portable Document table into a CilDocument bound to the owning
 * module; the row index is not used.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public class CilDocumentTable : CilTable<CilDocument, CilPortableSymbolsModule>
    {
        public CilDocumentTable(CilPortableSymbolsModule module, CilTableInfo tableInfo) : base(module, tableInfo) { }

        protected override CilDocument ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilDocument(rowAddress, Module);
        }
    }
}
