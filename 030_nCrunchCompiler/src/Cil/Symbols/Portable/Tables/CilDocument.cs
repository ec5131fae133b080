/*
 * Reads a portable Document table row, whose first column is a blob index for the name. Name wraps
 * that blob with the module so its parts can be resolved.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public struct CilDocument
    {
        private readonly CilAddress _rowAddress;
        private readonly CilPortableSymbolsModule _module;

        public CilDocument(CilAddress rowAddress, CilPortableSymbolsModule module)
        {
            _rowAddress = rowAddress;
            _module = module;
        }

        public CilDocumentNameBlob Name => new CilDocumentNameBlob(_module.ReadBlobAsAddress(_rowAddress), _module);
    }
}
