/*
 * Maps module reference rows and File table rows to loaded modules. On first lookup, either getter
 * triggers one pass that loads every metadata-bearing file, and the resulting arrays are then
 * reused. Files are loaded through the module's working directory and context. Rows that name no
 * metadata file stay null in the arrays.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public class CilModuleRefTable : CilTable<CilNullTerminatedString, CilModule>
    {
        /// <summary>
        /// Both arrays are indexed by 1-based row number and stay null until the first lookup
        /// builds them.
        /// </summary>
        private CilModule[] _moduleMetadataByTableRowIndex;
        private CilModule[] _moduleMetadataByFileTableRowIndex;

        public CilModuleRefTable(CilModule module, CilTableInfo tableInfo) : base(module, tableInfo)
        {
        }

        protected override CilNullTerminatedString ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return Module.ReadString(rowAddress);
        }

        private void ensureIndexesExist()
        {
            if (_moduleMetadataByTableRowIndex == null)
            {
                // Each array gets one extra slot so a 1-based row index maps directly onto it, and
                // slot 0 is never filled.
                var moduleMetadataByTableRowIndex = new CilModule[TableInfo.NumberOfRows + 1];
                var moduleMetadataByFileTableRowIndex = new CilModule[Module.FileTable.TableInfo.NumberOfRows + 1];

                // NOTE: First we map the file table entries that correspond to assemblies (rather than streams).

                uint index = 1;
                foreach (var fileName in this)
                {
                    // Each module reference that names a metadata-bearing File row is loaded from
                    // the module's working directory, which may touch the disk. Other rows stay null.
                    if (isMetadataFile(fileName))
                    {
                        var referencedAssembly = CilAssembly.Load(Module.WorkingDirectory.GetFile(fileName.ToString(), false), Module.Context);
                        moduleMetadataByTableRowIndex[index] = referencedAssembly.Module;

                        // The module reference row is found by file name, so its loaded module is
                        // stored under the matching File table row as well.
                        var tableIndex = Module.FileTable.GetFileTableIndexForFileName(fileName);
                        moduleMetadataByFileTableRowIndex[tableIndex] = referencedAssembly.Module;
                    }

                    index++;
                }

                // NOTE: Second we add metadata for all external resources for compleness.

                index = 1;
                foreach (var file in Module.FileTable)
                {
                    // The flag is compared for equality, not tested as a bit, so a row carrying
                    // any other flag value is not loaded here. Rows that the first pass already
                    // filled are skipped, so no file is loaded twice.
                    if (file.Flags == CilFileAttributes.ContainsMetaData && moduleMetadataByFileTableRowIndex[index] == null)
                    {
                        var referencedAssembly = CilAssembly.Load(Module.WorkingDirectory.GetFile(file.Name.ToString(), false), Module.Context);
                        moduleMetadataByFileTableRowIndex[index] = referencedAssembly.Module;
                    }

                    index++;
                }

                // Both fields are assigned only after both passes finish. If a load throws, the
                // fields stay null and the next lookup rebuilds everything from the start.
                _moduleMetadataByTableRowIndex = moduleMetadataByTableRowIndex;
                _moduleMetadataByFileTableRowIndex = moduleMetadataByFileTableRowIndex;
            }
        }

        /// <summary>
        /// Each call scans the whole File table for a metadata-bearing row with the same name.
        /// </summary>
        private bool isMetadataFile(CilNullTerminatedString fileName)
        {
            var name = fileName.ToString();
            foreach (var file in Module.FileTable)
            {
                if (file.Flags == CilFileAttributes.ContainsMetaData && file.Name.ToString() == name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The row index is 1-based, and the result is null for a reference that names no metadata
        /// file.
        /// </summary>
        public CilModule GetModuleByModuleRefTableRowIndex(uint tableRowIndex)
        {
            ensureIndexesExist();
            return _moduleMetadataByTableRowIndex[tableRowIndex];
        }

        public CilModule GetModuleByFileTableIndex(uint fileTableIndex)
        {
            ensureIndexesExist();
            return _moduleMetadataByFileTableRowIndex[fileTableIndex];
        }
    }
}
