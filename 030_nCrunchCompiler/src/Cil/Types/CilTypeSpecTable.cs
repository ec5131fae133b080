/*
 * Exposes the TypeSpec table as type signatures read from the blob heap, one per row.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public class CilTypeSpecTable : CilTable<CilTypeSignature, CilModule>
    {
        public CilTypeSpecTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }




        protected override CilTypeSignature ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            // Each row holds a blob index. The blob starts with a compressed length, which is
            // stepped over so the signature begins at its first type byte.
            var typeSpecWithLengthPrefix = Module.ReadBlobAsAddress(rowAddress);
            typeSpecWithLengthPrefix.AdvanceOverCompressedUInt32();
            return new CilTypeSignature(typeSpecWithLengthPrefix, Module);
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            // Labels start at 1 to match metadata row numbering.
            var counter = 1;
            foreach (var row in this)
            {
                dumpOperation.DeclareDataRange(row.Address, row.SizeInBytes, "TypeSpec " + counter, false);
                counter++;
            }
        }
    }
}
