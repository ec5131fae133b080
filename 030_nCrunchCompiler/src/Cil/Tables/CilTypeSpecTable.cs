/*
 * Resolves each TypeSpec row by reading its blob, skipping the compressed length prefix, and
 * reading the rest as a type signature.
 */
namespace nCrunch.Compiler.Cil.Tables
{
    using nCrunch.Compiler.Cil.Utility;

    public class CilTypeSpecTable : CilTable<CilTypeSignature>
    {
        protected override CilTypeSignature ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            var blob = MetadataStream.ReadBlob(rowAddress);

            blob.AdvanceOverCompressedUInt32();

            return new CilTypeSignature(blob, MetadataStream);
        }
    }
}
