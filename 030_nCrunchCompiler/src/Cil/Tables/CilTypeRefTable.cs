/*
 * Resolves each TypeRef row to a CilTypeReference built from the metadata stream, row address and
 * row index.
 */
namespace nCrunch.Compiler.Cil.Tables
{
    using nCrunch.Compiler.Cil.Utility;

    public class CilTypeRefTable : CilTable<CilTypeReference>
    {
        protected override CilTypeReference ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilTypeReference(MetadataStream, rowAddress, tableRowIndex);
        }
    }
}
