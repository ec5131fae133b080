/*
 * Additions made while instrumenting all land in shared state: the buffer set and string buffer
 * collect rows, heap data and method bodies, while the three dictionaries let each reference be
 * added only once. WriteToFile must come after every addition, because it reads the buffers' final
 * positions to size the heaps and tables. It records each insertion and removal as a range against
 * source offsets, builds the output bytes from them, and then patches in order: MethodDef RVAs,
 * queued field updates, stream headers, the CLI header, PE RVAs, image sizes and the strong name.
 * The file is written last.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.AssemblyIdentity;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Symbols.Portable;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    /// <summary>
    /// One rewrite of an assembly. References, rows, strings, blobs and method bodies are collected
    /// in the buffer set while the assembly is instrumented; WriteToFile then lays them into a copy
    /// of the file. New rows go after the existing rows of their table and new heap data after the
    /// end of its heap, so every existing token and heap index stays valid; rewritten method bodies
    /// go in front of the metadata, and every RVA and offset behind them is moved along.
    /// </summary>
    public class CilManipulationOperation
    {
        private readonly CilAssembly _assembly;
        private readonly CilModule _module;
        private readonly FilePath _targetFilePath;
        private readonly CilRangeMap _rangeMap;
        private readonly CilManipulationMethodBufferSet _bufferSet;
        private readonly CilManipulationBuffer _stringBuffer;
        private readonly ICilSymbolsManipulator _symbolsManipulator;
        /// <summary>
        /// Always the resetting handler here, so an Assembly row in the output is handed to it
        /// before the file is written.
        /// </summary>
        private readonly ICilStrongNameHandler _strongNameHandler = new CilStrongNameResettingHandler();
        /// <summary>
        /// Queued rather than written at once, because a column's width in the rewritten tables is
        /// only known once WriteToFile has laid them out.
        /// </summary>
        private readonly List<CilTableFieldUpdate> _tableFieldUpdates = new List<CilTableFieldUpdate>();
        /// <summary>
        /// Filled by both the TypeDef and TypeRef paths of AddTypeReference, so a type reached
        /// either way resolves to one TypeRef row.
        /// </summary>
        private readonly Dictionary<ulong, uint> _typeRefRowIndexesByTypeId = new Dictionary<ulong, uint>();
        /// <summary>
        /// Keyed by the short name as a string, so two versions of an assembly with the same name
        /// share one row.
        /// </summary>
        private readonly Dictionary<string, uint> _assemblyRefRowIndexesByName = new Dictionary<string, uint>();
        /// <summary>
        /// Keyed by the declaring module's identity hash and the method's MethodDef row index, so
        /// separate definition objects for one method yield one MemberRef.
        /// </summary>
        private readonly Dictionary<Tuple<ulong, uint>, CilMetadataToken> _memberRefTokensByMethod = new Dictionary<Tuple<ulong, uint>, CilMetadataToken>();

        public CilManipulationOperation(CilAssembly assembly, FilePath targetFilePath)
        {
            _assembly = assembly;
            _module = assembly.Module;
            _targetFilePath = targetFilePath;
            // Every insertion and removal is recorded here against offsets in the unmodified raw
            // data.
            _rangeMap = new CilRangeMap(assembly.RawData);

            // Heap buffers count their offsets from the end of the existing heap, which is where
            // they are appended.
            var metadataRoot = _module.MetadataRoot;
            // With a base of the current heap size, the first appended string gets that index: for
            // a 1000-byte string heap, the first new string is index 1000.
            _stringBuffer = new CilManipulationBuffer(4096, metadataRoot.StringHeapSize);
            // The method body buffer has base 0 because its place in the file is only fixed in
            // WriteToFile. The per-method offsets array has one slot more than the MethodDef row
            // count, so 1-based row indexes index it directly and slot 0 goes unused.
            _bufferSet = new CilManipulationMethodBufferSet
            {
                GlobalMethodBodyBuffer = new CilManipulationBuffer((uint) assembly.RawData.Length / 2 + 4096, 0),
                GlobalBlobExtensionBuffer = new CilManipulationBuffer(metadataRoot.BlobHeapSize / 2 + 4096, metadataRoot.BlobHeapSize),
                GlobalTypeSignatureCreationBuffer = new CilTypeSignatureCreationBuffer(_module),
                GlobalTableStructureAdjustments = new CilTableStructureAdjustment[CilTableStructure.MaxCilTables],
                GlobalUpdatedMethodBodyBufferOffsetsByTableRowIndex = new uint?[_module.TableInfo[(int) CilTableId.MethodDef].NumberOfRows + 1]
            };

            // Each table's adjustment starts from that table's current row count, which new rows
            // follow.
            for (var t = 0; t < CilTableStructure.MaxCilTables; t++)
                _bufferSet.GlobalTableStructureAdjustments[t].InitialRows = _module.TableInfo[t].NumberOfRows;

            // Symbols held inside the module itself are carried over as they are.
            if (_module.SymbolsDataSource != null && !(_module.SymbolsDataSource is CilInfusedSymbolsDataSource))
                _symbolsManipulator = _module.SymbolsDataSource.CreateManipulator(this, targetFilePath.ChangeExtension("pdb"));
        }

        public CilModule Module => _module;

        public CilManipulationMethodBufferSet BufferSet => _bufferSet;

        public CilManipulationBuffer StringBuffer => _stringBuffer;

        public void MapSymbolDocumentPaths(Dictionary<FilePath, FilePath> documentPathMap)
        {
            // Without a symbols manipulator, document paths are left alone.
            _symbolsManipulator?.MapSymbolDocumentPaths(documentPathMap);
        }

        public CilMethodReplacementOperation ReplaceMethodBody(uint methodTableRowIndex)
        {
            // The row index is the 1-based MethodDef row; the returned operation writes its new
            // body into the shared buffer set.
            var method = _module.MethodDefTable.GetRowByIndex(methodTableRowIndex);
            return new CilMethodReplacementOperation(_bufferSet, method.Body, _symbolsManipulator, methodTableRowIndex);
        }

        /// <summary>
        /// The value is written into the rewritten table at that column's final width.
        /// </summary>
        public void UpdateTableField(CilTableId table, uint rowIndex, int columnIndex, uint newValue)
        {
            // Nothing is checked here; the row and column are resolved only when WriteToFile
            // applies the update.
            _tableFieldUpdates.Add(new CilTableFieldUpdate(table, rowIndex, columnIndex, newValue));
        }

        /// <summary>
        /// A method of this module is called through its own MethodDef token. A method of another
        /// assembly gets a MemberRef row (once per method) on a TypeRef of its declaring type, with
        /// its signature copied over.
        /// </summary>
        public CilMetadataToken AddMethodReference(CilMethodDefinition method)
        {
            // Compared by reference, so only this very module object counts as the same module.
            if (method.Module == _module)
                return method.MetadataToken;

            var key = Tuple.Create(method.Module.IdentityHash, method.TableRowIndex);
            CilMetadataToken token;
            if (_memberRefTokensByMethod.TryGetValue(key, out token))
                return token;

            var declaringType = method.ResolveDeclaringType();
            // The declaring type is a TypeDef in the method's own module, which AddTypeReference
            // turns into a TypeRef here.
            var typeRowIndex = AddTypeReference(new CilTypeDefOrRefIndex(declaringType.TableRowIndex, CilTypeDefOrRefIndexType.TypeDef), method.Module);

            // All types the signature uses must have their rows before the signature blob is
            // written, since adding a reference can itself write to the blob heap.
            var signature = method.Signature;
            signature.EnsureTypesAreImportedIntoTargetAssembly(this);
            // Returns the blob index of the copied signature in this module's extended blob heap.
            var signatureBlobIndex = signature.CopyIntoTargetAssembly(_bufferSet.GlobalBlobExtensionBuffer, this);

            var memberRefs = (int) CilTableId.MemberRef;
            // The row index is taken before the row's bytes are written, so it is the index the
            // new row will have.
            var rowIndex = _bufferSet.GlobalTableStructureAdjustments[memberRefs].GetNextRowIndex();
            CilMemberReference.WriteNewRow(_bufferSet.GlobalTableStructureAdjustments[memberRefs].GetNewRowData(5000), method, typeRowIndex, _stringBuffer, signatureBlobIndex);

            token = new CilMetadataToken(TokenType.MemberRef, rowIndex);
            // Cached only after the row is complete, so a failure above leaves no token behind.
            _memberRefTokensByMethod[key] = token;
            return token;
        }

        /// <summary>
        /// Returns the TypeRef row in this module for a type of the source module. A type this
        /// module already references (matched by type id) keeps its existing row.
        /// </summary>
        public uint AddTypeReference(CilTypeDefOrRefIndex index, CilModule sourceModule)
        {
            // TypeDefs and TypeRefs are handled; any other kind throws.
            switch (index.ScopeType)
            {
                case CilTypeDefOrRefIndexType.TypeDef:
                {
                    var typeDefinition = sourceModule.TypeDefTable.GetRowByIndex(index.TableIndex);
                    // The scope is passed as a callback so that its rows are only created when a
                    // new TypeRef row is needed.
                    return addTypeReference(typeDefinition.GetId(), typeDefinition.Name, typeDefinition.Namespace, () =>
                    {
                        var enclosingType = typeDefinition.EnclosingType;
                        // A nested type is scoped by a TypeRef of its enclosing type, added
                        // recursively first.
                        if (enclosingType != null)
                            return new CilResolutionScopeIndex(CilResolutionScopeType.TypeRef, AddTypeReference(new CilTypeDefOrRefIndex(enclosingType.Value.TableRowIndex, CilTypeDefOrRefIndexType.TypeDef), sourceModule));

                        // A top-level type of this module is scoped by the Module table's single
                        // row.
                        if (sourceModule == _module)
                            return new CilResolutionScopeIndex(CilResolutionScopeType.Module, 1);

                        return new CilResolutionScopeIndex(CilResolutionScopeType.AssemblyRef, addAssemblyReference(sourceModule.AssemblyName));
                    });
                }

                case CilTypeDefOrRefIndexType.TypeRef:
                {
                    // A TypeRef of this module is already a row here and is returned unchanged.
                    if (sourceModule == _module)
                        return index.TableIndex;

                    var typeReference = sourceModule.TypeRefTable.GetRowByIndex(index.TableIndex);
                    return addTypeReference(typeReference.GetId(), typeReference.Name, typeReference.Namespace, () =>
                    {
                        var scope = typeReference.ResolutionScope;
                        switch (scope.ScopeType)
                        {
                            case CilResolutionScopeType.AssemblyRef:
                                // The source module's AssemblyRef row is copied into this module,
                                // or matched to an existing one by name.
                                return new CilResolutionScopeIndex(CilResolutionScopeType.AssemblyRef, addAssemblyReference(sourceModule.AssemblyRefTable.GetRowByIndex(scope.TableIndex)));
                            case CilResolutionScopeType.TypeRef:
                                // A nested reference is scoped by the TypeRef of its enclosing
                                // reference, imported recursively.
                                return new CilResolutionScopeIndex(CilResolutionScopeType.TypeRef, AddTypeReference(new CilTypeDefOrRefIndex(scope.TableIndex, CilTypeDefOrRefIndexType.TypeRef), sourceModule));
                            case CilResolutionScopeType.Module:
                                // A Module scope means the type is defined in the source module
                                // itself, so from here it is reached through a reference to that
                                // source assembly.
                                return new CilResolutionScopeIndex(CilResolutionScopeType.AssemblyRef, addAssemblyReference(sourceModule.AssemblyName));
                            default:
                                throw new NotSupportedException("Type reference " + typeReference.FullName + " is resolved through a module reference and cannot be imported");
                        }
                    });
                }

                default:
                    // A TypeSpec has no name and scope to copy into a TypeRef row.
                    throw new NotSupportedException("A type specification cannot be imported as a type reference");
            }
        }

        private uint addTypeReference(ulong typeId, CilNullTerminatedString name, CilNullTerminatedString typeNamespace, Func<CilResolutionScopeIndex> resolveScope)
        {
            uint rowIndex;
            // A type already handled during this operation returns its cached row without touching
            // the tables.
            if (_typeRefRowIndexesByTypeId.TryGetValue(typeId, out rowIndex))
                return rowIndex;

            // A TypeRef the module already has is reused, so no duplicate row is added.
            var existingReference = _module.TypeRefTable.GetTypeReferenceById(typeId);
            if (existingReference != null)
                rowIndex = existingReference.Value.TableRowIndex;
            else
            {
                // The scope is resolved first, so rows of enclosing types and assemblies are added
                // before this one.
                var scope = resolveScope();
                var typeRefs = (int) CilTableId.TypeRef;
                rowIndex = _bufferSet.GlobalTableStructureAdjustments[typeRefs].GetNextRowIndex();
                CilTypeReference.WriteNewRow(_bufferSet.GlobalTableStructureAdjustments[typeRefs].GetNewRowData(5000), name, typeNamespace, scope, _stringBuffer);
            }

            // Both reused and new rows are cached, so later lookups skip the table search.
            _typeRefRowIndexesByTypeId[typeId] = rowIndex;
            return rowIndex;
        }

        /// <summary>
        /// Used for the source module's own identity, written from its assembly name.
        /// </summary>
        private uint addAssemblyReference(CilAssemblyName assemblyName)
        {
            return addAssemblyReference(assemblyName.Name, () => CilAssemblyReference.WriteNewRow(getNewAssemblyRefRowData(), assemblyName, _bufferSet.GlobalBlobExtensionBuffer, _stringBuffer));
        }

        /// <summary>
        /// Used when a TypeRef's scope names an AssemblyRef of the source module; that row's
        /// contents are copied.
        /// </summary>
        private uint addAssemblyReference(CilAssemblyReference assemblyReference)
        {
            return addAssemblyReference(assemblyReference.Name, () => CilAssemblyReference.WriteNewRow(getNewAssemblyRefRowData(), assemblyReference, _bufferSet.GlobalBlobExtensionBuffer, _stringBuffer));
        }

        /// <summary>
        /// Assemblies are matched by short name, so an assembly this module already references is
        /// not referenced twice.
        /// </summary>
        private uint addAssemblyReference(CilNullTerminatedString shortName, Action writeNewRow)
        {
            // The string form is the cache key; the raw name is still used for the table
            // comparison below.
            var name = shortName.ToString();
            uint rowIndex;
            if (_assemblyRefRowIndexesByName.TryGetValue(name, out rowIndex))
                return rowIndex;

            // Zero means not found, since AssemblyRef rows are numbered from 1: a match on the
            // third existing row gives 3.
            rowIndex = 0;
            uint existingRowIndex = 1;
            foreach (var existingReference in _module.AssemblyRefTable)
            {
                if (existingReference.Name == shortName)
                {
                    rowIndex = existingRowIndex;
                    break;
                }

                existingRowIndex++;
            }

            if (rowIndex == 0)
            {
                // The index is taken before writeNewRow adds the row, matching the position that
                // row then occupies.
                rowIndex = _bufferSet.GlobalTableStructureAdjustments[(int) CilTableId.AssemblyRef].GetNextRowIndex();
                writeNewRow();
            }

            _assemblyRefRowIndexesByName[name] = rowIndex;
            return rowIndex;
        }

        private CilManipulationBuffer getNewAssemblyRefRowData()
        {
            return _bufferSet.GlobalTableStructureAdjustments[(int) CilTableId.AssemblyRef].GetNewRowData(1000);
        }

        /// <summary>
        /// Builds the rewritten file and writes it, together with its rewritten symbols.
        /// </summary>
        public void WriteToFile()
        {
            var metadataRoot = _module.MetadataRoot;
            var sourceMetadataRootAddress = _assembly.CliHeader.MetadataAddress;
            var blobBuffer = _bufferSet.GlobalBlobExtensionBuffer;

            // New TypeSpec rows and their signatures go in first, since they add to the blob heap.
            _bufferSet.GlobalTypeSignatureCreationBuffer.ApplyTypeSignaturesToManipulationBuffers(_bufferSet);
            // No heap data is added after this point, so both buffers are padded to a multiple of
            // 4 before their positions are used as heap growth.
            blobBuffer.AlignToMultipleOf4();
            _stringBuffer.AlignToMultipleOf4();

            // A Windows PDB comes with new debug directory data for the module; it must be taken
            // before the symbol writer is closed.
            var sourceDebugDirectory = _assembly.PeHeaders.TryGetDebugDirectory();
            // The debug info is read before SavePdbChanges, and the source debug directory is
            // replaced through the range map.
            var debugInfo = _symbolsManipulator?.GetDebugInfo();
            if (debugInfo != null && sourceDebugDirectory != null)
                sourceDebugDirectory.Replace(debugInfo, _rangeMap);
            _symbolsManipulator?.SavePdbChanges();

            var targetTableStructure = new CilTableStructure();
            targetTableStructure.CopyTableInfo(_module.TableStructure.TableInfo);
            var tableManipulator = new CilTableManipulator(_module.TableStructure, targetTableStructure, metadataRoot);
            // Heap sizes decide whether heap indexes in table columns take 2 or 4 bytes (ECMA-335
            // II.24.2.6), so the grown blob and string sizes are passed in here.
            tableManipulator.InsertStructuredData(_bufferSet.GlobalTableStructureAdjustments, blobBuffer.Position, _stringBuffer.Position, 0, _rangeMap, null);

            // The new table stream header is built in a scratch buffer of the largest possible
            // header size.
            var targetMetadataHeapHeader = new CilAddress(new byte[CilTableStructure.MaxModuleHeaderSize], 0);
            targetTableStructure.WriteToMetadataHeapHeader(metadataRoot.MetadataHeapAddress, targetMetadataHeapHeader);
            // Table addresses are computed after the header is written, as the tables follow it.
            targetTableStructure.ComputeTableAddresses();

            var tableStreamOffset = metadataRoot.MetadataHeapAddress.Offset;
            // The old header is removed and the new one inserted at the same offset, so the tables
            // after it move by the size difference.
            _rangeMap.AddRange(new CilRemoveDataRange(tableStreamOffset, _module.TableStructure.GetMetadataHeapHeaderSize()));
            _rangeMap.AddRange(new CilInsertDataRange(tableStreamOffset, targetMetadataHeapHeader.RawData, targetTableStructure.GetMetadataHeapHeaderSize()));

            // Streams start on 4-byte boundaries, so the grown table stream is padded to keep the
            // streams after it aligned.
            var tableStreamSize = (uint) (metadataRoot.MetadataHeapSize + tableManipulator.GetMetadataHeapSizeDeltaFromManipulation());
            // For a 1030-byte stream, 1030 % 4 = 2 gives 2 bytes of padding; for 1032, (4 - 0) % 4
            // = 0 gives none.
            var tableStreamPadding = (4 - tableStreamSize % 4) % 4;
            // The padding goes at the source end of the table stream, behind any rows the table
            // manipulator has inserted.
            if (tableStreamPadding > 0)
                _rangeMap.AddRange(new CilInsertDataRange(tableStreamOffset + metadataRoot.MetadataHeapSize, new byte[tableStreamPadding]));

            // New strings go directly after the existing string heap, matching the indexes handed
            // out from its base.
            if (_stringBuffer.Position > 0)
                _rangeMap.AddRange(new CilInsertDataRange(metadataRoot.StringHeapAddress.Offset + metadataRoot.StringHeapSize, _stringBuffer.Buffer, _stringBuffer.Position));

            // The same holds for new blobs at the end of the blob heap.
            if (blobBuffer.Position > 0)
                _rangeMap.AddRange(new CilInsertDataRange(metadataRoot.BlobHeapAddress.Offset + metadataRoot.BlobHeapSize, blobBuffer.Buffer, blobBuffer.Position));

            // Rewritten method bodies go right in front of the metadata root, which is 4-byte
            // aligned, as each body in the buffer is.
            var methodBodyBuffer = _bufferSet.GlobalMethodBodyBuffer;
            if (methodBodyBuffer.Position > 0)
                _rangeMap.AddRange(new CilInsertDataRange(sourceMetadataRootAddress.Offset, methodBodyBuffer.Buffer, methodBodyBuffer.Position));

            // From here on, source addresses must be mapped through outputFileContent to reach the
            // output bytes.
            var outputFileContent = _rangeMap.BuildRanges().BuildFileContent(_assembly.RawData, CilFileContentType.MainAssembly);

            var targetMetadataRootAddress = outputFileContent.MapSourceAddressToTargetAddress(sourceMetadataRootAddress);
            var targetTableStreamAddress = outputFileContent.MapSourceAddressToTargetAddress(metadataRoot.MetadataHeapAddress);

            // The body buffer ends exactly at the target metadata root, so its start is the root
            // offset minus its size: a root at 0x3000 with 0x200 bytes of bodies puts them at
            // 0x2E00.
            redirectReplacedMethodBodies(outputFileContent, targetTableStructure, targetTableStreamAddress, targetMetadataRootAddress.Offset - methodBodyBuffer.Position);
            // Applied after the RVA redirects, so a queued update to a MethodDef RVA column would
            // overwrite the redirect.
            applyTableFieldUpdates(targetTableStructure, targetTableStreamAddress);

            // Brings the stream headers under the metadata root in line with the moved and grown
            // streams.
            new CilMetadataRoot(targetMetadataRootAddress).AlignWithFileChanges(outputFileContent, metadataRoot);

            var targetCliHeader = new CliHeader(outputFileContent.MapSourceAddressToTargetAddress(_assembly.CliHeader.Address), outputFileContent.TargetFilePeHeaders);
            // The source end of the metadata is mapped too, so growth anywhere inside it is
            // counted: ends at 0x5000 and root at 0x3000 give a size of 0x2000.
            var targetMetadataEndAddress = outputFileContent.MapSourceAddressToTargetAddress(sourceMetadataRootAddress + _assembly.CliHeader.MetadataSize);
            targetCliHeader.MetadataSize = targetMetadataEndAddress.Offset - targetMetadataRootAddress.Offset;

            // The source headers' RVA fields are mapped into the target file, as MapRvas does for
            // the CLI header.
            _assembly.CliHeader.MapRvas(outputFileContent);
            _assembly.PeHeaders.MapRvas(outputFileContent);
            sourceDebugDirectory?.MapRvas(outputFileContent);
            // Image sizes are updated after every section and RVA has been settled.
            outputFileContent.TargetFilePeHeaders.UpdateImageSizes();

            // Only a module with an Assembly row carries an assembly identity, so only then is the
            // strong name handled.
            if (targetTableStructure.TableInfo[(int) CilTableId.Assembly].NumberOfRows > 0)
            {
                // The address of the Assembly table's first row in the output.
                var assemblyRowAddress = targetTableStreamAddress + targetTableStructure.TableInfo[(int) CilTableId.Assembly].TableAddress.Offset;
                _strongNameHandler.HandleStrongNameForManipulatedAssembly(_assembly, outputFileContent, targetCliHeader, targetTableStructure, assemblyRowAddress);
            }

            // The file is written only after all patching is done, as every earlier step edits
            // outputFileContent in place.
            outputFileContent.WriteToFile(_targetFilePath);
        }

        /// <summary>
        /// Points the RVA column of each rewritten method's MethodDef row at its new body.
        /// </summary>
        private void redirectReplacedMethodBodies(CilManipulatedFileContent outputFileContent, CilTableStructure targetTableStructure, CilAddress targetTableStreamAddress, uint methodBodyBufferTargetOffset)
        {
            var methodDefTable = targetTableStructure.TableInfo[(int) CilTableId.MethodDef];
            var newBodyOffsets = _bufferSet.GlobalUpdatedMethodBodyBufferOffsetsByTableRowIndex;

            // Starts at 1 because MethodDef rows are 1-based and slot 0 is never set.
            for (uint rowIndex = 1; rowIndex < newBodyOffsets.Length; rowIndex++)
            {
                var newBodyOffset = newBodyOffsets[rowIndex];
                if (newBodyOffset == null)
                    continue;

                // The buffer offset becomes a file offset and then an RVA through the rebuilt
                // section headers.
                var rva = outputFileContent.ConvertTargetOffsetToRelativeVirtualAddress(methodBodyBufferTargetOffset + newBodyOffset.Value);
                // RVA is the first MethodDef column (ECMA-335 II.22.26), so the row address is the
                // field address: row 3 with 14-byte rows is 28 bytes into the table.
                var rowAddress = targetTableStreamAddress + methodDefTable.TableAddress.Offset + (rowIndex - 1) * methodDefTable.SizePerRowInBytes;
                rowAddress.WriteRelativeVirtualAddress(rva);
            }
        }

        private void applyTableFieldUpdates(CilTableStructure targetTableStructure, CilAddress targetTableStreamAddress)
        {
            foreach (var update in _tableFieldUpdates)
            {
                var tableAddress = targetTableStreamAddress + targetTableStructure.TableInfo[(int) update.TableId].TableAddress.Offset;
                var fieldAddress = targetTableStructure.GetTableFieldAddress(tableAddress, update.TableId, update.ColumnIndex, update.RowIndex);

                // Columns are 2 or 4 bytes wide in the rewritten tables; in a 2-byte column only
                // the low 16 bits of the value are kept.
                if (targetTableStructure.GetTableColumn(update.TableId, update.ColumnIndex).GetSize(targetTableStructure) == 2)
                    fieldAddress.WriteUInt16((ushort) update.NewValue);
                else
                    fieldAddress.WriteUInt32(update.NewValue);
            }
        }
    }
}
