/*
 * Turns each method definition table row into a CilMethodDefinition, passing along the row's table
 * index with its address.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilMethodDefTable : CilTable<CilMethodDefinition>
    {
        protected override CilMethodDefinition ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilMethodDefinition(MetadataStream, rowAddress, tableRowIndex);
        }
    }
}
