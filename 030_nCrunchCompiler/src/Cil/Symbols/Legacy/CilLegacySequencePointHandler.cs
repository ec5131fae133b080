/*
 * Answers document and first-sequence-point queries from a CilLegacySymbolsDataSource. Methods are
 * found by metadata table row index and their line data by the function's segment offset, and
 * document names come from each document's FilePath.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacySequencePointHandler : ICilSequencePointHandler
    {
        private CilLegacySymbolsDataSource _dataSource;

        public CilLegacySequencePointHandler(CilLegacySymbolsDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public string[] GetAllDocumentNames()
        {
            // A document without a FilePath contributes null to the array.
            return _dataSource.DocumentsById.Keys.Select(k => ReadDocumentName(k)).ToArray();
        }

        public Dictionary<ulong, string> GetAllDocuments()
        {
            return _dataSource.DocumentsById.ToDictionary(cilLegacyPdbDocument => cilLegacyPdbDocument.Key,
                cilLegacyPdbDocument => ReadDocumentName(cilLegacyPdbDocument.Key));
        }

        public ulong[] GetDocumentIds()
        {
            // Sorted ascending, so callers get a stable order regardless of dictionary
            // enumeration.
            return _dataSource.DocumentsById.Keys.OrderBy(k => k).ToArray();
        }

        /// <summary>
        /// Returns the first statement, in block order rather than offset order, whose offset lies
        /// inside the method body and whose start line is neither 0 nor 0xFEEFEE. The result is
        /// null when the method has no function, no line section or no such statement.
        /// </summary>
        public CilSequencePoint? GetFirstRelevantSequencePoint(CilMethodBody methodBody, uint methodTableRowIndex)
        {
            CilLegacyPdbFunction function;
            if (!_dataSource.FunctionsByMethodTableIndex.TryGetValue(methodTableRowIndex, out function))
                return null;

            var codeSize = methodBody.CodeSizeInBytes;

            CilLegacyStatementSection sections;
            // The section found here supplies the module stream index for the high 32 bits of the
            // document id, and each block inside it supplies the low 32.
            if (_dataSource.StatementsBySegmentOffset.TryGetValue(function.SegmentOffset, out sections))
            {
                foreach (var section in sections)
                {
                    foreach (var statement in section)
                    {
                        if (statement.Offset < codeSize)
                        {
                            if (statement.LineBegin > 0 && statement.LineBegin != 0xFEEFEE)
                                return new CilSequencePoint()
                                {
                                    DocumentId = ((ulong) sections.DbiModuleStreamIndex << 32) | section.DocumentIdInDbiModule,
                                    StartLine = statement.LineBegin,
                                    EndLine = statement.LineEnd,
                                    StartColumn = statement.ColumnBegin,
                                    EndColumn = statement.ColumnEnd
                                };
                        }
                    }
                }
            }

            return null;
        }

        public string ReadDocumentName(ulong documentId)
        {
            CilLegacyPdbDocument document;
            if (_dataSource.DocumentsById.TryGetValue(documentId, out document))
            {
                // A known id without a path yields null, just as an unknown id does.
                if (document.FilePath == null)
                    return null;

                return document.FilePath.AbsolutePath;
            }

            return null;
        }
    }
}
