using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Symbols.Legacy.Writer;

namespace nCrunch.Compiler.Cil.Symbols
{
    /// <summary>
    /// Rewrites the symbols of a module alongside its manipulation: document paths are remapped,
    /// the instruction offsets of each rewritten method are redirected, and the result is saved
    /// next to the rewritten module.
    /// </summary>
    public interface ICilSymbolsManipulator
    {
        void MapSymbolDocumentPaths(Dictionary<FilePath, FilePath> documentPathMap);
        void RedirectInstructionOffsetReferences(ICopiedInstructionMap localCopiedInstructionMap, uint methodTableRowIndex, uint methodBodyLocalVariableToken, CilReusableIgnoredDebugStatementOffsets ignoredOffsets);
        void SavePdbChanges();

        /// <summary>
        /// The debug directory data to embed in the rewritten module, or null when the symbols need
        /// none.
        /// </summary>
        CilLegacySymbolDebugInfo GetDebugInfo();
    }
}
