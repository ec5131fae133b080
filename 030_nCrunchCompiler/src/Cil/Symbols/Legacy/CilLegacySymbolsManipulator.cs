/*
 * Rewrites the symbols of a legacy PDB for an assembly whose method bodies were copied and
 * changed, replaying data parsed by the data source into a fresh native symbol writer. The
 * constructor opens the writer on the target file and sets the entry point. MapSymbolDocumentPaths
 * then defines the documents, and RedirectInstructionOffsetReferences writes one method at a time,
 * mapping its scopes, locals, custom metadata and sequence points to new instruction offsets.
 * GetDebugInfo reads the debug directory data, and SavePdbChanges closes the writer.
 */
using System.Collections.Generic;
using System.Diagnostics.SymbolStore;
using System.Linq;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Symbols.Legacy.Writer;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacySymbolsManipulator : ICilSymbolsManipulator
    {
        private Dictionary<FilePath, FilePath> _documentPathMap;
        private CilLegacySymbolsDataSource _dataSource;
        private CilLegacyPdbTokenRemapTable _tokenRemapTable;
        private CilLegacySymbolWriter _writer;
        private CilLegacySequencePointDefiner _pointDefiner;
        private CilLegacyCustomMetadataDefiner _metadataDefiner;

        public CilLegacySymbolsManipulator(CilLegacySymbolsDataSource dataSource, FilePath targetPdbFile, uint entryPointToken, CilLegacyPdbTokenRemapTable tokenRemapTable)
        {
            _dataSource = dataSource;
            _tokenRemapTable = tokenRemapTable;
            // The path map has not been assigned at this point, so the writer's tables start with
            // room for 100 documents.
            _writer = new CilLegacySymbolWriter(_documentPathMap?.Count ?? 100);
            _pointDefiner = new CilLegacySequencePointDefiner(_writer);
            _metadataDefiner = new CilLegacyCustomMetadataDefiner(_writer);
            _writer.Initialize(targetPdbFile.AbsolutePath);

            // A token of 0 means there is no entry point, and none is recorded.
            if (entryPointToken != 0)
                _writer.SetUserEntryPoint(new SymbolToken((int)entryPointToken));
        }

        public void MapSymbolDocumentPaths(Dictionary<FilePath, FilePath> documentPathMap)
        {
            _documentPathMap = documentPathMap;

            // Each document that has a file path is defined under the same id the data source
            // uses, with its path replaced when the map has an entry for it; documents without a
            // path are not defined.
            foreach (var document in _dataSource.DocumentsById)
            {
                if (document.Value.FilePath != null)
                {
                    var sourceFilePath = documentPathMap.TryGet(document.Value.FilePath) ?? document.Value.FilePath;

                    _writer.DefineDocument(document.Key, sourceFilePath.AbsolutePath, document.Value.LanguageType.ToGuid(), document.Value.LanguageVendor.ToGuid(), document.Value.DocumentType.ToGuid());
                }
            }
        }

        public void RedirectInstructionOffsetReferences(ICopiedInstructionMap localCopiedInstructionMap, uint methodRowIndex, uint methodBodyLocalVariableToken, CilReusableIgnoredDebugStatementOffsets ignoredOffsets)
        {
            CilLegacyPdbFunction function;

            // Methods with no function record get no symbols at all, not even an open method.
            if (!_dataSource.FunctionsByMethodTableIndex.TryGetValue(methodRowIndex, out function))
                return;

            // OpenMethod and CloseMethod bracket everything written for this method, so scopes,
            // metadata and sequence points all fall between them.
            _writer.OpenMethod(new SymbolToken((int)_tokenRemapTable.MapToken(function.Token)));

            bool anyScopes = false;
            foreach (var localScopeDefinition in function.Scopes)
            {
                // Top-level scopes are bounded by the whole target body, from 0 to its code size.
                declareScope(localScopeDefinition, methodBodyLocalVariableToken, localCopiedInstructionMap, 0, localCopiedInstructionMap.TargetMethodCodeSize);
                anyScopes = true;
            }

            // When the function has no scopes, one empty scope covering the whole target body is
            // written instead.
            if (!anyScopes)
            {
                _writer.OpenScope(0);
                _writer.CloseScope((int)localCopiedInstructionMap.TargetMethodCodeSize);
            }

            _metadataDefiner.DefineMetadata(function.CustomMetadataSets, localCopiedInstructionMap);

            CilLegacyStatementSection statementSection;

            // Sequence points are written only when a statement section has the same segment
            // offset as the function.
            if (_dataSource.StatementsBySegmentOffset.TryGetValue(function.SegmentOffset, out statementSection))
                _pointDefiner.DeclareSequencePoints(localCopiedInstructionMap, statementSection, ignoredOffsets);

            _writer.CloseMethod();
        }

        private void declareScope(CilLegacyPdbScope scope, uint methodBodyLocalVariableToken, ICopiedInstructionMap localCopiedInstructionMap, uint lowerBoundary, uint upperBoundary)
        {
            // Source offsets are clamped first: a start past the source body becomes 0, and an end
            // past it becomes the body size.
            var scopeStart = scope.Offset;

            if (scopeStart >= localCopiedInstructionMap.SourceMethodCodeSize)
                scopeStart = 0;

            var scopeEnd = scope.Offset + scope.Length;

            if (scopeEnd > localCopiedInstructionMap.SourceMethodCodeSize)
                scopeEnd = localCopiedInstructionMap.SourceMethodCodeSize;

            var localScopeOffsetStart = (int) localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(scopeStart);
            int localScopeOffsetEnd = 0;
            // A mapped offset of 0 counts as unmapped, so the end steps back one source offset at
            // a time. For a scope from 10 to 30 whose offset 30 maps to 0, offsets 29, 28 and so
            // on are tried until one maps to a nonzero target.
            while (localScopeOffsetEnd == 0 && scopeEnd > scopeStart)
            {
                // we have to correct the end address to point to the beginning of the last statement in the scope rather than rely on the offsets from the original pdb because we've removed statements we're not testing, which makes the scopes have large gaps in them.
                localScopeOffsetEnd = (int) localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(scopeEnd);
                scopeEnd--;
            }

            // The mapped range is then forced inside the parent's range. With a parent of 4 to 20,
            // a start of 2 becomes 4, and an end that is before the start or at 20 or beyond
            // becomes 20.
            if (localScopeOffsetStart < lowerBoundary || localScopeOffsetStart >= upperBoundary)
                localScopeOffsetStart = (int) lowerBoundary;

            if (localScopeOffsetEnd < localScopeOffsetStart || localScopeOffsetEnd >= upperBoundary)
                localScopeOffsetEnd = (int) upperBoundary;

            _writer.OpenScope(localScopeOffsetStart);

            foreach (var usedNamespace in scope.UsedNamespaces)
                _writer.UsingNamespace(usedNamespace.ToString());

            // Each slot becomes a local that uses the method body's local variable signature
            // token, its slot index as the IL offset address, and this scope's target range.
            foreach (var slot in scope.Slots)
                _writer.DefineLocalVariable2(slot.Name.ToString(), 0, new SymbolToken((int) methodBodyLocalVariableToken), SymAddressKind.ILOffset, (int) slot.Index, 0, 0, localScopeOffsetStart, localScopeOffsetEnd);

            // Nested scopes take this scope's mapped range as their bounds.
            foreach (var nestedScope in scope.NestedScopes)
                declareScope(nestedScope, methodBodyLocalVariableToken, localCopiedInstructionMap, (uint)localScopeOffsetStart, (uint)localScopeOffsetEnd);

            _writer.CloseScope(localScopeOffsetEnd);
        }

        public void SavePdbChanges()
        {
            // Disposing closes and releases the native writer, so GetDebugInfo has to be called
            // before this.
            _writer.Dispose();
        }

        public CilLegacySymbolDebugInfo GetDebugInfo()
        {
            return _writer.GetDebugInfo();
        }
    }
}
