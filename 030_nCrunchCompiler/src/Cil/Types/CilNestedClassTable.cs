/*
 * Wraps the NestedClass metadata table and exposes it in both directions: an eagerly filled array
 * from nested type row to enclosing type row, and a lazily built index from enclosing type row to
 * its nested type definitions. Rows are enumerated through the base table, which builds each view
 * with ResolveRow.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public class CilNestedClassTable : CilTable<CilNestedClass, CilModule>
    {
        /// <summary>
        /// Indexed by TypeDef row; a value of 0 means the type is not nested, which
        /// CilTypeDefinition.EnclosingType relies on.
        /// </summary>
        public readonly uint[] EnclosingClassIndexesByNestedClassIndexes;

        public CilNestedClassTable(CilModule module, CilTableInfo tableInfo) : base(module, tableInfo)
        {
            // One extra slot because TypeDef rows start at 1.
            EnclosingClassIndexesByNestedClassIndexes = new uint[Module.TableInfo[(byte) CilTableId.TypeDef].NumberOfRows + 1];
            foreach (var nestedClass in this)
            {
                // A row naming a TypeDef beyond the array is skipped rather than stored.
                if (nestedClass.NestedClassIndex >= 0 && nestedClass.NestedClassIndex < EnclosingClassIndexesByNestedClassIndexes.Length)
                    EnclosingClassIndexesByNestedClassIndexes[nestedClass.NestedClassIndex] = nestedClass.EnclosingClassIndex;
            }
        }

        protected override CilNestedClass ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilNestedClass(Module, rowAddress);
       }

        public CilChainedHashedIndexEnumerable<CilTypeDefinition> GetNestedTypesForEnclosingType(uint enclosingTypeTableIndex)
        {
            if (_nestedTypesByEnclosingTypeTableIndex == null)
            {
                var index = new CilChainedHashedIndex<CilTypeDefinition>(Module.TableInfo[(int) CilTableId.TypeDef].NumberOfRows + 1);
                foreach (var nestedClass in this)
                    index.AddIndexEntry(nestedClass.EnclosingClassIndex, Module.TypeDefTable.GetRowByIndex(nestedClass.NestedClassIndex), 0);
                _nestedTypesByEnclosingTypeTableIndex = index;
            }
            return _nestedTypesByEnclosingTypeTableIndex.GetItems(enclosingTypeTableIndex);
        }

        private volatile CilChainedHashedIndex<CilTypeDefinition> _nestedTypesByEnclosingTypeTableIndex;                
    }
}
