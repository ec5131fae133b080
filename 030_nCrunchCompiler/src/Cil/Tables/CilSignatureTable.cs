/*
 * Resolves each row to a local-variables signature read from the blob heap.
 */
namespace nCrunch.Compiler.Cil.Tables
{
    using nCrunch.Compiler.Cil.Utility;

    public class CilSignatureTable : CilTable<CilMethodVariablesSignature>
    {
        protected override CilMethodVariablesSignature ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            var blob = MetadataStream.ReadBlob(rowAddress);

            // Skips the blob's compressed length so the signature starts at its first byte.
            blob.AdvanceOverCompressedUInt32();

            return new CilMethodVariablesSignature(blob, MetadataStream);
        }
    }
}
