/*
 * Rewrites a portable PDB after method bodies have been changed. For each changed method,
 * RedirectInstructionOffsetReferences remaps sequence points, hoisted local scopes and local scope
 * ranges through a source-to-target instruction offset map. New blobs go into an extension buffer,
 * and their heap offsets are kept per table row. MapSymbolDocumentPaths adds new document name
 * blobs to the same buffer. SavePdbChanges must come last: it appends the buffer to the end of the
 * blob heap, replaces the metadata heap header and builds the output content. It then overwrites
 * the recorded blob indices and scope offsets inside the relocated tables and writes the file.
 */
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Symbols.Legacy.Writer;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Symbols.Portable.Tables;
using System.Collections.Generic;
using System.Text;
using nCrunch.Compiler.Cil.FileStructure;

namespace nCrunch.Compiler.Cil.Symbols.Portable;

public class CilPortableSymbolsManipulator : ICilSymbolsManipulator
{
    private readonly FilePath _pdbFile;
    private readonly CilPortableSymbolsModule _symbolsModule;
    private readonly CilManipulationBuffer _blobExtensionBuffer;
    private readonly CilRangeMap _rangeMapBuilder;
    private readonly CilTableStructureAdjustment[] _tableStructureAdjustments;
    /// <summary>
    /// Heap offsets of rebuilt sequence point blobs, one slot per MethodDebugInformation row. A
    /// null slot leaves that row's existing blob index untouched on save.
    /// </summary>
    private readonly uint?[] _newMethodSequencePointBlobAddressesByMethodTableRowIndex;
    /// <summary>
    /// Allocated only when the GUID heap contains the hoisted-local-scopes kind. While it is null,
    /// hoisted scopes are skipped both when redirecting offsets and when saving.
    /// </summary>
    private readonly uint?[] _newMethodHoistedScopeBlobAddressesByMethodTableRowIndex;
    private readonly uint?[] _newDocumentNameBlobAddressesByDocumentRowIndex;
    /// <summary>
    /// Each value packs the remapped start offset in the high 32 bits and the remapped length in
    /// the low 32 bits.
    /// </summary>
    private readonly ulong?[] _mappedLocalScopeDataByLocalScopeRowIndex;
    /// <summary>
    /// Holds the first LocalScope row for each method. Later rows are found by walking forward
    /// while the row's method stays the same.
    /// </summary>
    private readonly uint?[] _firstLocalScopeRowIndexByMethodTableRowIndex;

    public CilPortableSymbolsManipulator(CilPortableSymbolsModule symbolsModule, FilePath pdbFile)
    {
        _pdbFile = pdbFile;
        _symbolsModule = symbolsModule;
        // Capacity is one and a half times the current blob heap. Offsets returned by the buffer
        // are used as blob heap indices, so they must match where appendNewDataToBlobHeap inserts
        // the buffer, at the end of the existing heap.
        _blobExtensionBuffer = new CilManipulationBuffer((uint)(_symbolsModule.MetadataRoot.BlobHeapSize * 1.5), _symbolsModule.MetadataRoot.BlobHeapSize);
        _rangeMapBuilder = new CilRangeMap(_symbolsModule.RawData);
        // Each entry records its table's original row count for InsertStructuredData during
        // SavePdbChanges.
        _tableStructureAdjustments = new CilTableStructureAdjustment[56];
        for (var i = 0; i < 56; i++)
        {
            _tableStructureAdjustments[i].InitialRows = _symbolsModule.TableInfo[i].NumberOfRows;
        }

        //Allocate N+1 indices for convenient 1-indexing of tables. Index 0 = null entry/invalid.
        uint methodDebugInfoRows = _symbolsModule.TableInfo[(int)CilTableId.MethodDebugInformation].NumberOfRows + 1;
        // One slot per MethodDebugInformation row plus slot 0, so a 1-based row index can be used
        // directly.
        _newMethodSequencePointBlobAddressesByMethodTableRowIndex = new uint?[methodDebugInfoRows];
        if (_symbolsModule.HoistedLocalScopesGuidHeapOffset != null)
        {
            _newMethodHoistedScopeBlobAddressesByMethodTableRowIndex = new uint?[methodDebugInfoRows];
        }

        _newDocumentNameBlobAddressesByDocumentRowIndex = new uint?[_symbolsModule.TableInfo[(int)CilTableId.Document].NumberOfRows + 1];
        _mappedLocalScopeDataByLocalScopeRowIndex = new ulong?[_symbolsModule.TableInfo[(int)CilTableId.LocalScope].NumberOfRows + 1];
        _firstLocalScopeRowIndexByMethodTableRowIndex = new uint?[methodDebugInfoRows];

        // Local scope rows are 1-based, and the counter follows the table's enumeration order.
        uint currentLocalScopeRowIndex = 1;
        foreach (CilLocalScope localScope in _symbolsModule.LocalScopeTable!)
        {
            //Index first metadata table row for each method we may rebuild with fixed offsets
            uint methodTableRowIndex = localScope.MethodDefRowIndex;
            // Only the first scope row seen for a method is stored, so later rows of the same
            // method do not replace it.
            if (_firstLocalScopeRowIndexByMethodTableRowIndex[methodTableRowIndex] == null)
            {
                //Provide only the first scope row for each method. Subsequent rows can be looked up incrementally until the methodTableRowIndex changes.
                _firstLocalScopeRowIndexByMethodTableRowIndex[methodTableRowIndex] = currentLocalScopeRowIndex;
            }

            currentLocalScopeRowIndex++;
        }
    }

    /// <summary>
    /// For each Document row whose current path is a key in the map, builds a name blob for the
    /// mapped absolute path. Rows without a mapping keep their original name blob. Row numbers
    /// count from 1 in table order, matching how updateDocumentNames walks the table on save.
    /// </summary>
    public void MapSymbolDocumentPaths(Dictionary<FilePath, FilePath> documentPathMap)
    {
        uint currentDocumentRowIndex = 1;

        foreach (CilDocument document in _symbolsModule.DocumentTable!)
        {
            var documentPath = document.Name.ToFilePath();
            // A document name that does not convert to a path is left unchanged.
            if (documentPath != null)
            {
                FilePath mappedDocumentPath = documentPathMap.TryGet(documentPath);
                if (mappedDocumentPath != null)
                {
                    byte[] utf8MappedPath = Encoding.UTF8.GetBytes(mappedDocumentPath.AbsolutePath);
                    _newDocumentNameBlobAddressesByDocumentRowIndex[currentDocumentRowIndex] =
                        buildDocumentNameBlob(utf8MappedPath);
                }
            }

            currentDocumentRowIndex++;
        }
    }

    private uint buildDocumentNameBlob(byte[] utf8Path)
    {
        //Encode the path as a document name blob: a separator byte followed by blob references to each path section.
        //A forward slash is used as the separator if any appears in the path, otherwise a backslash.

        bool usesForwardSlashes = false;
        // Counts separators so the blob can be sized. A path with n separators has at most n+1
        // sections.
        var characterCount = 0;

        for (var i = 0; i < utf8Path.Length; i++)
        {
            byte currentCharacter = utf8Path[i];
            if (currentCharacter == '\\')
            {
                characterCount++;
            }
            else if (currentCharacter == '/')
            {
                usesForwardSlashes = true;
                characterCount++;
            }
        }

        //Allocate enough space for all the tokens in case of worst case where every character is a separator
        var nameBlob = new CilAddress(new byte[(characterCount + 1)*4 + 1], 0);

        nameBlob.WriteByte((byte)(usesForwardSlashes ? '/' : '\\'));
        nameBlob.Advance(1);

        uint tokenStart = 0;

        for (uint i = 0; i < utf8Path.Length; i++)
        {
            byte currentCharacter = utf8Path[i];
            if (currentCharacter == '\\' || currentCharacter == '/')
            {
                uint tokenLength = i - tokenStart;
                if (tokenLength > 0)
                {
                    // Each section becomes its own length-prefixed blob before the name blob
                    // itself is written. The name blob stores only the heap offsets of those
                    // section blobs.
                    nameBlob.WriteCompressedUInt32AndAdvance(createDocumentNameSectionBlob(utf8Path, tokenStart, tokenLength));
                    tokenStart = i + 1;
                }
            }
        }

        uint finalTokenLength = (uint)utf8Path.Length - tokenStart;
        if (finalTokenLength > 0) //Always at least one character in final section since we can't have a path that ends with a separator (can;t be a file)
        {
            nameBlob.WriteCompressedUInt32AndAdvance(createDocumentNameSectionBlob(utf8Path, tokenStart, finalTokenLength));
        }

        // Only the bytes written so far (nameBlob.Offset) are copied, not the worst-case
        // allocation. The returned heap offset becomes the document's new Name index.
        return _blobExtensionBuffer.WriteLengthPrefixedBlobReturningHeapOffset(() => _blobExtensionBuffer.Copy(nameBlob.RawData, 0, nameBlob.Offset));
    }

    private uint createDocumentNameSectionBlob(byte[] utf8Path, uint sectionStart, uint sectionLength)
    {
        return _blobExtensionBuffer.WriteLengthPrefixedBlobReturningHeapOffset(() => _blobExtensionBuffer.Copy(utf8Path, sectionStart, sectionLength));
    }

    /// <summary>
    /// The steps run in a fixed order. Table addresses have to be computed from the new header
    /// before the output content exists, and the blob index patches need that output content to
    /// locate the relocated tables.
    /// </summary>
    public void SavePdbChanges()
    {
        // The buffer is padded to a 4-byte boundary before its length is used as the blob heap
        // growth and before it is appended.
        _blobExtensionBuffer.AlignToMultipleOf4();

        //Build a copy of the target table structure
        var targetMetadataHeapHeaderAddress = new CilAddress(new byte[248], 0);
        var targetTableStructure = new CilTableStructure();
        targetTableStructure.CopyTableInfo(_symbolsModule.TableStructure.TableInfo);

        //Adjust the target table structure to include the record count of our inserted data
        var tableStructureManipulator = new CilTableManipulator(
            _symbolsModule.TableStructure,
            targetTableStructure,
            _symbolsModule.MetadataRoot);

        // Passes the buffer position as the blob heap growth, so the adjusted table structure
        // reflects the larger heap.
        tableStructureManipulator.InsertStructuredData(
            _tableStructureAdjustments,
            _blobExtensionBuffer.Position,
            0,
            0,
            _rangeMapBuilder,
            _symbolsModule.ParentModule);

        //Build the new target metadata heap header. It'll need to go into the original PDB file after the blob heap expansion,
        //but we build it first in order to access the structure offsets.
        targetTableStructure.WriteToMetadataHeapHeader(_symbolsModule.MetadataRoot.MetadataHeapAddress, targetMetadataHeapHeaderAddress);
        // Table addresses have to be computed here, because getTargetTableAddress reads each
        // table's TableAddress when patching rows below.
        targetTableStructure.ComputeTableAddresses();
        replaceMetadataHeapHeader(targetMetadataHeapHeaderAddress, targetTableStructure);

        appendNewDataToBlobHeap();

        // Combines the original bytes with every recorded insert and remove range. The patches
        // that follow write into this output content, not into the original data.
        CilManipulatedFileContent outputFileContent = _rangeMapBuilder.BuildRanges().BuildFileContent(_symbolsModule.RawData, CilFileContentType.OtherCilBinary);

        //Update variable lengths ranges in sections whose lengths are altered by the expanded blob heap
        updateMethodDebugInfoAndHoistedScopeBlobPointers(targetTableStructure, outputFileContent);
        updateDocumentNames(targetTableStructure, outputFileContent);
        updateScopeOffsets(targetTableStructure, outputFileContent);

        outputFileContent.TargetFileMetadataRoot.AlignWithFileChanges(outputFileContent, _symbolsModule.MetadataRoot);

        outputFileContent.WriteToFile(_pdbFile);
    }

    private void updateDocumentNames(CilTableStructure targetTableStructure, CilManipulatedFileContent outputFileContent)
    {
        // The Name blob index is the first column of a Document row, so each patch is written at
        // the row's start address. The index is 2 or 4 bytes wide depending on the blob heap index
        // size.
        uint targetDocumentTableRows = targetTableStructure.TableInfo[(int)CilTableId.Document].NumberOfRows;
        uint targetTableRowSize = targetTableStructure.TableInfo[(int)CilTableId.Document].SizePerRowInBytes;
        CilAddress targetDocumentTableAddress = getTargetTableAddress(CilTableId.Document, targetTableStructure, outputFileContent);
        bool use16BitHeapIndices = targetTableStructure.BlobHeapIndexSize == 2;

        for (uint rowIndex = 1; rowIndex <= targetDocumentTableRows; rowIndex++)
        {
            uint? newDocumentNameBlobAddress = _newDocumentNameBlobAddressesByDocumentRowIndex[rowIndex];
            if (newDocumentNameBlobAddress != null)
            {
                if (use16BitHeapIndices)
                {
                    targetDocumentTableAddress.WriteUInt16((ushort)newDocumentNameBlobAddress.Value);
                }
                else
                {
                    targetDocumentTableAddress.WriteUInt32(newDocumentNameBlobAddress.Value);
                }
            }

            // The row pointer advances for every row, whether or not it was patched, so it stays
            // in step with rowIndex.
            targetDocumentTableAddress.Advance(targetTableRowSize);
        }

    }

    private void updateMethodDebugInfoAndHoistedScopeBlobPointers(CilTableStructure targetTableStructure, CilManipulatedFileContent outputFileContent)
    {
        //Process calls to insert new sequence point blobs
        uint targetMethodDebugInfoTableRows = targetTableStructure.TableInfo[(int)CilTableId.MethodDebugInformation].NumberOfRows;
        uint targetTableRowSize = targetTableStructure.TableInfo[(int)CilTableId.MethodDebugInformation].SizePerRowInBytes;
        CilAddress targetMethodDebugInformationTableAddress = getTargetTableAddress(CilTableId.MethodDebugInformation, targetTableStructure, outputFileContent);

        CilAddress targetCustomDebugInformationTableAddress = getTargetTableAddress(CilTableId.CustomDebugInformation, targetTableStructure, outputFileContent);
        uint targetCustomDebugInformationTableRowSize = targetTableStructure.TableInfo[(int)CilTableId.CustomDebugInformation].SizePerRowInBytes;
        uint customDebugInfoValueOffset = CilCustomDebugInformation.GetBlobValueOffset(targetTableStructure);

        // Skips the Document column, so the pointer lands on the SequencePoints blob index that
        // each row patch overwrites.
        targetMethodDebugInformationTableAddress.Advance(targetTableStructure.GetTableIndexSize(CilTableId.Document));
        bool use16BitHeapIndices = targetTableStructure.BlobHeapIndexSize == 2;

        for (uint rowIndex = 1; rowIndex <= targetMethodDebugInfoTableRows; rowIndex++)
        {
            //Process sequence points
            uint? newSequencePointBlobAddress = _newMethodSequencePointBlobAddressesByMethodTableRowIndex[rowIndex];

            if (newSequencePointBlobAddress != null)
            {
                if (use16BitHeapIndices)
                {
                    targetMethodDebugInformationTableAddress.WriteUInt16((ushort)newSequencePointBlobAddress.Value);
                }
                else
                {
                    targetMethodDebugInformationTableAddress.WriteUInt32(newSequencePointBlobAddress.Value);
                }
            }

            //Process hoisted scope references
            if (_newMethodHoistedScopeBlobAddressesByMethodTableRowIndex != null)
            {
                uint? newHoistedScopeBlobAddress = _newMethodHoistedScopeBlobAddressesByMethodTableRowIndex[rowIndex];
                if (newHoistedScopeBlobAddress != null)
                {
                    // The custom debug information row is found by its 1-based index. Example:
                    // index 3 with 6-byte rows plus the value column offset gives table start + 12
                    // + offset.
                    uint? customDebugInformationTableRowIndex = _symbolsModule.CustomDebugInformationTable!.GetHoistedTableIndex(rowIndex);

                    CilAddress customDebugInfoValueAddress =
                        targetCustomDebugInformationTableAddress +
                        (targetCustomDebugInformationTableRowSize * (customDebugInformationTableRowIndex!.Value - 1)) +
                        customDebugInfoValueOffset;

                    if (use16BitHeapIndices)
                    {
                        customDebugInfoValueAddress.WriteUInt16((ushort)newHoistedScopeBlobAddress.Value);
                    }
                    else
                    {
                        customDebugInfoValueAddress.WriteUInt32(newHoistedScopeBlobAddress.Value);
                    }
                }
            }

            targetMethodDebugInformationTableAddress.Advance(targetTableRowSize);
        }
    }

    private void updateScopeOffsets(CilTableStructure targetTableStructure, CilManipulatedFileContent outputFileContent)
    {
        // Skips the index columns of a LocalScope row to reach the StartOffset and Length fields,
        // which are written as two consecutive 4-byte values.
        CilAddress currentLocalScopeAddress = getTargetTableAddress(CilTableId.LocalScope, targetTableStructure, outputFileContent) +
                                              CilLocalScope.GetAllTableIndexSizes(_symbolsModule);

        uint targetTableRowSize = targetTableStructure.TableInfo[(int)CilTableId.LocalScope].SizePerRowInBytes;
        uint targetLocalScopeTableRows = targetTableStructure.TableInfo[(int)CilTableId.LocalScope].NumberOfRows;

        for (uint rowIndex = 1; rowIndex <= targetLocalScopeTableRows; rowIndex++)
        {
            ulong? mappedData = _mappedLocalScopeDataByLocalScopeRowIndex[rowIndex];
            if (mappedData != null)
            {
                // Unpacks the value stored by mapLocalScopeOffsets: the high 32 bits hold the
                // start and the low 32 bits hold the length.
                uint newOffset = (uint)(mappedData >> 32);
                uint newLength = (uint)mappedData.Value;

                currentLocalScopeAddress.WriteUInt32(newOffset);
                (currentLocalScopeAddress + 4).WriteUInt32(newLength);
            }

            currentLocalScopeAddress.Advance(targetTableRowSize);
        }
    }

    private void replaceMetadataHeapHeader(CilAddress targetMetadataHeapAddress, CilTableStructure targetTableStructure)
    {
        uint metadataHeapFileOffset = _symbolsModule.MetadataRoot.MetadataHeapAddress.Offset;
        // The old header is removed and the new one inserted at the same file offset, so the range
        // map absorbs any change in header size.
        _rangeMapBuilder.AddRange(new CilRemoveDataRange(metadataHeapFileOffset, _symbolsModule.TableStructure.GetMetadataHeapHeaderSize()));
        _rangeMapBuilder.AddRange(new CilInsertDataRange(metadataHeapFileOffset, targetMetadataHeapAddress.RawData, targetTableStructure.GetMetadataHeapHeaderSize()));
    }

    private CilAddress getTargetTableAddress(CilTableId tableId, CilTableStructure targetTableStructure, CilManipulatedFileContent outputFileContent)
    {
        // Maps the original metadata heap start into the output file, then adds the table's offset
        // from the target structure.
        return
            outputFileContent.MapSourceAddressToTargetAddress(_symbolsModule.MetadataRoot.MetadataHeapAddress) + targetTableStructure.TableInfo[(int)tableId].TableAddress.Offset;
    }

    /// <summary>
    /// Only the first Position bytes of the buffer are inserted, directly after the last byte of
    /// the original blob heap.
    /// </summary>
    private void appendNewDataToBlobHeap()
    {
        //Insert to the end of the blob heap
        _rangeMapBuilder.AddRange(new CilInsertDataRange(
            _symbolsModule.MetadataRoot.BlobHeapAddress.Offset + _symbolsModule.MetadataRoot.BlobHeapSize,
            _blobExtensionBuffer.Buffer,
            _blobExtensionBuffer.Position));
    }

    /// <summary>
    /// Called once per changed method, before SavePdbChanges. The map translates each original IL
    /// offset of this method into its offset in the new body.
    /// </summary>
    public void RedirectInstructionOffsetReferences(
        ICopiedInstructionMap localCopiedInstructionMap,
        uint methodTableRowIndex,
        uint methodBodyLocalVariableToken,
        CilReusableIgnoredDebugStatementOffsets ignoredOffsets)
    {
        CilMethodDebugInformation debugInfo = _symbolsModule.MethodDebugInformationTable!.GetRowByIndex(methodTableRowIndex);

        //Sequence points. A method without them has the nil blob (heap offset 0), which stays
        //nil: an empty blob in its place would be read as a truncated sequence point record.
        if (debugInfo.SequencePointsBlobAddress.Offset != _symbolsModule.MetadataRoot.BlobHeapAddress.Offset)
        {
            _newMethodSequencePointBlobAddressesByMethodTableRowIndex[methodTableRowIndex] =
                rebuildSequencePointsBlob(
                    localCopiedInstructionMap,
                    debugInfo.SequencePointsBlobAddress,
                    debugInfo.DocumentRowIndex,
                    ignoredOffsets);
        }

        //Hoisted method scopes, if required
        if (_newMethodHoistedScopeBlobAddressesByMethodTableRowIndex != null)
        {
            CilCustomDebugInformation? hoistedScope = _symbolsModule.CustomDebugInformationTable!.GetHoistedScope(methodTableRowIndex);
            if (hoistedScope != null)
            {
                // Only methods that have a hoisted-local-scopes custom debug record get a rebuilt
                // blob.
                _newMethodHoistedScopeBlobAddressesByMethodTableRowIndex[methodTableRowIndex] = rebuildHoistedScopesBlob(localCopiedInstructionMap, hoistedScope.Value.BlobValue);
            }
        }

        mapLocalScopeOffsets(localCopiedInstructionMap, methodTableRowIndex);
    }

    private void mapLocalScopeOffsets(ICopiedInstructionMap localCopiedInstructionMap, uint methodTableRowIndex)
    {
        uint? startingLocalScopeRowIndex = _firstLocalScopeRowIndexByMethodTableRowIndex[methodTableRowIndex];

        if (!startingLocalScopeRowIndex.HasValue)
        {
            return;
        }

        uint currentLocalScopeRowIndex = startingLocalScopeRowIndex.Value;
        uint tableIndexSizeSum = CilLocalScope.GetAllTableIndexSizes(_symbolsModule);

        // Walks forward from the method's first scope row. The walk stops at the end of the table,
        // since the array has one slot more than the row count, or at the first row that belongs
        // to another method.
        while (currentLocalScopeRowIndex < (uint)_mappedLocalScopeDataByLocalScopeRowIndex.Length)
        {
            CilLocalScope localScope = _symbolsModule.LocalScopeTable!.GetRowByIndex(currentLocalScopeRowIndex);
            if (localScope.MethodDefRowIndex != methodTableRowIndex)
            {
                return;
            }

            // Reads the original start offset and length that follow the index columns of the row.
            uint localScopeStartOffset = (localScope.Address + tableIndexSizeSum).ReadUInt32();
            uint localScopeLength = (localScope.Address + tableIndexSizeSum + 4).ReadUInt32();

            uint localScopeEndOffset = localScopeStartOffset + localScopeLength;

            // Start and end are mapped separately, then the length is recomputed. Example: a scope
            // at 10 with length 20 (end 30), mapped to 14 and 40, is stored with length 26.
            localScopeStartOffset = localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(localScopeStartOffset);
            localScopeEndOffset = localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(localScopeEndOffset);

            ulong mappedData = ((ulong)localScopeStartOffset << 32) |
                               (localScopeEndOffset - localScopeStartOffset);

            _mappedLocalScopeDataByLocalScopeRowIndex[currentLocalScopeRowIndex] = mappedData;
            currentLocalScopeRowIndex++;
        }
    }

    private uint rebuildHoistedScopesBlob(ICopiedInstructionMap localCopiedInstructionMap, CilAddress blobAddress)
    {
        return _blobExtensionBuffer.WriteLengthPrefixedBlobReturningHeapOffset(() =>
        {
            // The compressed value is used as the byte length of the records that follow. Each
            // record is 8 bytes, a start offset followed by a length.
            uint recordCount = blobAddress.ReadCompressedUInt32AndAdvance();
            CilAddress currentCilAddress = blobAddress;
            CilAddress endCilAddress = currentCilAddress + recordCount;
            while (currentCilAddress.Offset < endCilAddress.Offset)
            {
                uint startOffset = currentCilAddress.ReadUInt32();
                // Converts the record into an end offset, so both ends can be mapped and a new
                // length derived, the same way local scopes are handled.
                uint endOffset = startOffset + (currentCilAddress + 4u).ReadUInt32();

                startOffset = localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(startOffset);
                endOffset = localCopiedInstructionMap.GetTargetInstructionOffsetFromSourceInstructionOffset(endOffset);

                _blobExtensionBuffer.WriteUInt32(startOffset);
                _blobExtensionBuffer.WriteUInt32(endOffset - startOffset);

                currentCilAddress.Advance(8);
            }
        });
    }

    private uint rebuildSequencePointsBlob(
        ICopiedInstructionMap localCopiedInstructionMap,
        CilAddress sequencePointsBlobAddress,
        uint documentRowIndex,
        CilReusableIgnoredDebugStatementOffsets ignoredOffsets)
    {
        // Rewinds the ignored-offsets position so this method's rebuild reads the offsets from the
        // start.
        ignoredOffsets.ResetPosition();
        return _blobExtensionBuffer.WriteLengthPrefixedBlobReturningHeapOffset(() =>
        {
            var rebuilder = new CilPortableSequencePointBlobRebuilder(
                _blobExtensionBuffer,
                sequencePointsBlobAddress,
                localCopiedInstructionMap,
                documentRowIndex,
                ignoredOffsets);

            rebuilder.RebuildBlob();
        });
    }

    public CilLegacySymbolDebugInfo GetDebugInfo()
    {
        // Returns null, so callers receive no legacy debug info from this manipulator.
        return null;
    }
}
