/*
 * Parses a legacy PDB from a byte array into lookup tables that the symbol rewriting code reads.
 * The tables hold functions by method table index and by segment offset, statement sections by
 * segment offset, and source documents by a combined id. The constructor reads the header, stream
 * directory, name index, names stream and DBI stream, then scans each module stream twice: once
 * for symbol records and once for its line table. If the name index has no /names entry, the
 * constructor stops early, leaving IsValid false and the tables null. The factory methods pass
 * this parsed data to the manipulator, sequence point and variable index classes.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacySymbolsDataSource : ICilSymbolsDataSource
    {
        private readonly CilLegacyPdbHeader _header;
        private readonly CilLegacyPdbStreamDirectory _streamDirectory;
        private readonly CilLegacyPdbNameIndex _nameIndex;
        private readonly CilLegacyPdbNameStream _nameStream;
        private readonly CilLegacyPdbDbiStream _dbiStream;
        private readonly CilLegacyPdbTokenRemapTable _tokenRemapTable;
        private readonly uint _entryPointToken;

        /// <summary>
        /// Keyed by the table index of the remapped method token, so a method row number finds its
        /// function directly.
        /// </summary>
        public Dictionary<uint, CilLegacyPdbFunction> FunctionsByMethodTableIndex;
        public Dictionary<ulong, CilLegacyPdbFunction> FunctionsBySegmentOffset;
        public Dictionary<ulong, CilLegacyStatementSection> StatementsBySegmentOffset;
        public Dictionary<ulong, CilLegacyPdbDocument> DocumentsById;

        public CilLegacySymbolsDataSource(byte[] pdbFileContent, uint entryPointToken)
        {
            _entryPointToken = entryPointToken;
            _header = new CilLegacyPdbHeader(new CilAddress(pdbFileContent, 0));
            // The stream directory starts at page DirectoryRoot; for example, a page size of 1024
            // and root page 3 place it at byte 3072.
            _streamDirectory = new CilLegacyPdbStreamDirectory(new CilAddress(pdbFileContent, _header.PageSize * _header.DirectoryRoot), _header);
            // Stream 1 is read as the name index, which maps stream names such as /names to stream
            // numbers.
            _nameIndex = new CilLegacyPdbNameIndex(_streamDirectory.Streams[1]);

            if (!_nameIndex.NameIndexByName.ContainsKey("/names"))
                return;

            _nameStream = new CilLegacyPdbNameStream(_streamDirectory.Streams[_nameIndex.NameIndexByName["/names"]]);

            // Stream 3 is read as the DBI stream, and the total stream count is passed along with
            // it.
            _dbiStream = new CilLegacyPdbDbiStream(_streamDirectory.Streams[3], (uint)_streamDirectory.Streams.Length);

            // An index of 0, or of 0xFFFF or above, is treated as no remap table, and a table
            // built from null is used instead.
            if (_dbiStream.TokenRemapTableStreamIndex > 0 && _dbiStream.TokenRemapTableStreamIndex < 0xFFFF)
                _tokenRemapTable = new CilLegacyPdbTokenRemapTable(_streamDirectory.Streams[_dbiStream.TokenRemapTableStreamIndex]);
            else
                _tokenRemapTable = new CilLegacyPdbTokenRemapTable(null);

            FunctionsByMethodTableIndex = new Dictionary<uint, CilLegacyPdbFunction>();
            FunctionsBySegmentOffset = new Dictionary<ulong, CilLegacyPdbFunction>();
            StatementsBySegmentOffset = new Dictionary<ulong, CilLegacyStatementSection>();
            DocumentsById = new Dictionary<ulong, CilLegacyPdbDocument>();
            
            for (var i = 0; i < _dbiStream.ModuleInfo.Count; i++)
            {
                var moduleInfo = _dbiStream.ModuleInfo[i];

                // Modules whose stream index is 0xFFFF or above are skipped, since they have no
                // stream to read.
                if (moduleInfo.StreamIndex >= 0xFFFF)
                    continue;

                var moduleAddress = _streamDirectory.Streams[moduleInfo.StreamIndex];

                loadFunctionsFromDbiModule(moduleAddress, moduleInfo);
                loadFilesFromDbiModule(moduleAddress, moduleInfo);
                
            }

            // Set only when parsing reaches the end; the early return above leaves it false.
            IsValid = true;
        }

        public bool IsValid { get; private set; }

        private void loadFunctionsFromDbiModule(CilAddress moduleAddress, CilLegacyPdbModuleInfo moduleInfo)
        {
            // The symbol area of each module must begin with a four-byte value of 4; any other
            // value throws.
            if (moduleAddress.ReadUInt32() != 4)
                throw new CilFormatException("PDB DBI module is corrupt or unsupported");

            var cursor = moduleAddress + 4;
            // Each record is a two-byte length followed by that many bytes, the first two of which
            // are the type. The length does not count itself, so the next record starts at
            // recordStart plus recordLength.
            while (cursor.Offset < moduleInfo.cbSyms)
            {
                var recordLength = cursor.ReadUInt16AndAdvance();

                var recordStart = cursor;

                var type = cursor.ReadUInt16AndAdvance();

                // Records of these two types are parsed as functions. The function reader may
                // consume nested records, so scanning resumes at its EndPosition rather than at
                // the record length.
                if (type == 0x112A || type == 0x112B)
                {
                    var function = new CilLegacyPdbFunction(cursor);
                    FunctionsBySegmentOffset[function.SegmentOffset] = function;
                    // The function's token goes through the remap table before its table index is
                    // taken, so this key matches rows in the remapped metadata.
                    FunctionsByMethodTableIndex[new CilMetadataToken(_tokenRemapTable.MapToken(function.Token)).TableIndex] = function;
                    cursor = cursor.Goto(function.EndPosition);
                }
                else
                    cursor = recordStart + recordLength;
            }
        }

        private void loadFilesFromDbiModule(CilAddress moduleAddress, CilLegacyPdbModuleInfo moduleInfo)
        {
            // Documents are stored in the line table

            var lineTableBase = moduleAddress.Goto(moduleInfo.cbSyms + moduleInfo.cbOldLines);
            // The line table follows the symbol bytes and the old-style line bytes and spans
            // cbLines bytes; this is its end offset.
            var lineTableCursor = lineTableBase.Offset + moduleInfo.cbLines;

            while (lineTableBase.Offset < lineTableCursor)
            {
                // Each subsection is a four-byte type, a four-byte length and a body. The loop
                // always jumps to the end of the body afterwards, so types other than these two
                // are skipped.
                var type = lineTableBase.ReadUInt32AndAdvance();
                var length = lineTableBase.ReadUInt32AndAdvance();

                var recordBase = lineTableBase.Offset;
                var recordLimit = recordBase + length;

                if (type == 0xF4)
                {
                    while (lineTableBase.Offset < recordLimit)
                    {
                        // The offset of the entry inside this subsection body becomes the low half
                        // of the document's id.
                        var segmentOffset = lineTableBase.Offset - recordBase;

                        var document = new CilLegacyPdbDocument(lineTableBase);

                        lineTableBase.Advance(document.TotalSectionSize);

                        var path = _nameStream.NamesById[document.NameId];

                        // Only valid absolute paths get a FilePath. A document enters
                        // DocumentsById only when a /src/files/ stream exists for its path; that
                        // stream supplies three consecutive 16-byte GUIDs for language, vendor and
                        // document type.
                        if (FilePath.IsValidAbsolutePath(path))
                        {
                            int nameStreamIndex;
                            if (_nameIndex.NameIndexByName.TryGetValue("/src/files/" + path, out nameStreamIndex))
                            {
                                var documentStream = _streamDirectory.Streams[nameStreamIndex];
                                document.LanguageType = new CilGuid(documentStream);
                                document.LanguageVendor = new CilGuid(documentStream + 16);
                                document.DocumentType = new CilGuid(documentStream + 16 + 16);

                                // The module stream index fills the high 32 bits and the entry
                                // offset the low 32; for example, stream 12 and offset 0x18 give
                                // 0x0000000C00000018.
                                var id = ((ulong)moduleInfo.StreamIndex << 32 | segmentOffset);

                                DocumentsById[id] = document;
                            }

                            document.FilePath = FilePath.FromAbsolutePath(path);
                        }
                    }
                }
                else if (type == 0xF2)
                {
                    // Statement sections are keyed by segment offset, the same key that
                    // FunctionsBySegmentOffset uses, so the manipulator can pair a function with
                    // its statements.
                    var statementSection = new CilLegacyStatementSection(lineTableBase, recordLimit, moduleInfo.StreamIndex);
                    StatementsBySegmentOffset[statementSection.SegmentOffset] = statementSection;
                }

                lineTableBase = lineTableBase.Goto(recordLimit);
            }
        }

        public ICilSymbolsManipulator CreateManipulator(CilManipulationOperation manipulationOperation, FilePath targetPdbFile)
        {
            return new CilLegacySymbolsManipulator(this, targetPdbFile, _entryPointToken, _tokenRemapTable);
        }

        public ICilSequencePointHandler CreateSequencePointHandler()
        {
            return new CilLegacySequencePointHandler(this);
        }

        public ICilSequencePointIndex CreateSequencePointIndex()
        {
            return new CilLegacySequencePointIndex(this);
        }

        public void DumpAsText(StringBuilder output)
        {
        }

        public ICilVariableIndexBuilder CreateVariableIndexBuilder()
        {
            return new CilLegacySymbolsVariableIndexBuilder(this);
        }
    }
}
