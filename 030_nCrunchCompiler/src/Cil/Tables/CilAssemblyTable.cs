/*
 * Maps each assembly table row to a CilAssemblyName view; the row index is not kept.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilAssemblyTable : CilTable<CilAssemblyName>
    {
        protected override CilAssemblyName ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilAssemblyName(rowAddress, MetadataStream);
        }
    }
}
