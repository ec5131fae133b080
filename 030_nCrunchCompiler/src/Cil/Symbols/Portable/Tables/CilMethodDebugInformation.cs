/*
 * Reads a portable MethodDebugInformation row: a Document table index followed by a blob index
 * whose offset depends on the module's Document index width. SequencePoints decodes that blob,
 * passing along the row's document index.
 */
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Tables;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public struct CilMethodDebugInformation
    {
        private readonly CilAddress _rowAddress;
        private readonly CilPortableSymbolsModule _module;

        public CilMethodDebugInformation(CilAddress rowAddress, CilPortableSymbolsModule module)
        {
            _rowAddress = rowAddress;
            _module = module;
        }

        /// <remarks>
        /// One-based
        /// </remarks>
        public uint DocumentRowIndex => _module.ReadTableIndex(_rowAddress, CilTableId.Document);
        public CilAddress SequencePointsBlobAddress => _module.ReadBlobAsAddress(_rowAddress + _module.GetTableIndexSize(CilTableId.Document));
        public CilPortableSequencePointEnumerable SequencePoints => new CilPortableSequencePointEnumerable(SequencePointsBlobAddress, DocumentRowIndex);
    }
}
