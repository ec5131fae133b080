/*
 * Resolves assembly reference rows and finds, at construction, the runtime system library and the
 * System.Memory reference together with their 1-based row indices. Lookups by assembly id and by
 * short name each build a cache on first use and reuse it after. Both caches are keyed or indexed
 * by the same 1-based row numbers that the enumeration order produces.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public class CilAssemblyRefTable : CilTable<CilAssemblyReference, CilModule>
    {
        private Dictionary<ulong, CilAssemblyReference> _assemblyReferencesByAssemblyId;
        private string[] _assemblyShortNameByTableIndex;

        public CilAssemblyRefTable(CilModule module, CilTableInfo tableInfo) : base(module, tableInfo)
        {
            // The first name that matches wins, tried in the order mscorlib, then System.Runtime,
            // then netstandard. If none matches, RuntimeSystemLibrary stays null and its index
            // stays 0.
            if (!tryFindRuntimeSystemLibrary("mscorlib") && !tryFindRuntimeSystemLibrary("System.Runtime"))
                tryFindRuntimeSystemLibrary("netstandard");
            tryFindSystemMemoryLibrary();
        }

        private void tryFindSystemMemoryLibrary()
        {
            // Metadata rows are numbered from 1, so the first entry gets index 1. If no reference
            // is named System.Memory, SystemMemoryTableIndex stays 0.
            uint index = 1;
            foreach (CilAssemblyReference entry in this)
            {
                if (entry.Name == "System.Memory")
                {
                    SystemMemoryTableIndex = index;
                    break;
                }

                index++;
            }
        }

        private bool tryFindRuntimeSystemLibrary(string libraryName)
        {
            uint index = 1;
            foreach (CilAssemblyReference entry in this)
            {
                if (entry.Name == libraryName)
                {
                    RuntimeSystemLibrary = entry;
                    RuntimeSystemLibraryTableIndex = index;
                    return true;
                }

                index++;
            }

            return false;
        }

        public CilAssemblyReference RuntimeSystemLibrary { get; set; }

        public uint RuntimeSystemLibraryTableIndex { get; set; }

        public uint SystemMemoryTableIndex { get; set; }

        protected override CilAssemblyReference ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilAssemblyReference(rowAddress, tableRowIndex, Module);
        }

        public CilModule GetAssemblyModuleByRowIndex(uint tableIndex)
        {
            return CilSession.Current.GetReferencedModule(Module, tableIndex);
        }

        public CilModule ResolveAssemblyModuleUsingAssemblyId(ulong assemblyId)
        {
            if (_assemblyReferencesByAssemblyId == null)
            {
                // The map is built once from every row. When two references share an id, the later
                // row overwrites the earlier one.
                var assemblyReferences = new Dictionary<ulong, CilAssemblyReference>((int)TableInfo.NumberOfRows);

                foreach (var reference in this)
                    assemblyReferences[reference.GetId()] = reference;

                _assemblyReferencesByAssemblyId = assemblyReferences;
            }

            // The dictionary indexer throws KeyNotFoundException when no reference has this id.
            var assemblyReference = _assemblyReferencesByAssemblyId[assemblyId];
            return GetAssemblyModuleByRowIndex(assemblyReference.TableRowIndex);
        }

        public string GetShortAssemblyName(uint tableIndex)
        {
            if (_assemblyShortNameByTableIndex == null)
            {
                // The array has one spare slot so that 1-based row indices map directly onto it.
                // For example, a 3-row table gives a 4-slot array with slots 1 to 3 filled and
                // slot 0 left null.
                var shortNames = new string[TableInfo.NumberOfRows + 1];

                uint index = 1;
                foreach(var assemblyName in this)
                {
                    shortNames[index] = assemblyName.Name.ToString();
                    index++;
                }

                _assemblyShortNameByTableIndex = shortNames;
            }

            return _assemblyShortNameByTableIndex[tableIndex];
        }
    }
}
