/*
 * Field metadata table that creates CilFieldDefinition rows and holds two per-row arrays those
 * rows share. One is the impact hash cache; the other is a lazily built map from each field row to
 * its declaring TypeDef row, which GetFieldParentType fills by walking every type's field list.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilFieldTable : CilTable<CilFieldDefinition, CilModule>
    {
        /// <summary>
        /// Built on first use and published with a single volatile write after a local array is
        /// filled. Concurrent callers may each build it, but none reads a partly filled map.
        /// </summary>
        [NonSerialized] private volatile uint[] _parentTypeByFieldTableRowIndex;

        [NonSerialized] public readonly ulong[] FieldImpactHashCache;

        public CilFieldTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
            FieldImpactHashCache = new ulong[(int)tableInfo.NumberOfRows + 1];
        }

        protected override CilFieldDefinition ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilFieldDefinition(Module, rowAddress, tableRowIndex);
        }

        public CilTypeDefinition GetFieldParentType(uint fieldTableRowIndex)
        {
            if (_parentTypeByFieldTableRowIndex == null)
            {
                // Sized NumberOfRows + 1 because rows are 1-based. Slot 0, and any field not
                // listed under some type, stays 0.
                var tempTable = new uint[TableInfo.NumberOfRows+1];
                foreach (var type in Module.TypeDefTable)
                    foreach (var field in type.Fields)
                        tempTable[field.TableRowIndex] = type.TableRowIndex;

                _parentTypeByFieldTableRowIndex = tempTable;
            }

            return Module.TypeDefTable.GetRowByIndex(_parentTypeByFieldTableRowIndex[fieldTableRowIndex]);
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            foreach (var field in this)
                field.DumpAsText(dumpOperation);
        }
    }
}
