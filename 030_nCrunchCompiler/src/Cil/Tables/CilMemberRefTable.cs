/*
 * Turns each member reference table row into a CilMemberReference that reads from this table's
 * metadata stream.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilMemberRefTable : CilTable<CilMemberReference>
    {
        protected override CilMemberReference ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilMemberReference(MetadataStream, rowAddress);
        }
    }
}
