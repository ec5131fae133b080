/*
 * Resolves GenericParam rows and groups them by owner. For a TypeDef or MethodDef row, it reports
 * which generic parameters that row declares, whether it has any, and a combined hash of them.
 * Both groupings come from buildIndexes, which the first query of either kind triggers and which
 * fills both at once. Each parameter's hash covers its flags and its constraint hash, so building
 * these indexes also forces the constraint table to build its own index.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilGenericParamTable : CilTable<CilGenericParam, CilModule>
    {
        /// <summary>
        /// Two owner-keyed indexes, published only after the whole table has been scanned. Each
        /// getter checks only the index it needs.
        /// </summary>
        [NonSerialized] private volatile CilChainedHashedIndex<CilGenericParam> _genericParamsByTypeDefTableIndex;
        [NonSerialized] private volatile CilChainedHashedIndex<CilGenericParam> _genericParamsByMethodDefTableIndex;

        public CilGenericParamTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        protected override CilGenericParam ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilGenericParam(rowAddress, Module, tableRowIndex);
        }

        private void buildIndexes()
        {
            var typeIndex = new CilChainedHashedIndex<CilGenericParam>(Module.TypeDefTable.TableInfo.NumberOfRows);
            var methodIndex = new CilChainedHashedIndex<CilGenericParam>(Module.MethodDefTable.TableInfo.NumberOfRows);

            // Walks rows with a raw cursor instead of GetRowByIndex. Each iteration advances over
            // number, flags, owner and name, so the cursor stays on row boundaries only while
            // those four columns make up the whole row.
            var cursor = TableInfo.TableAddress;

            for (var index = 1U; index <= TableInfo.NumberOfRows; index++)
            {
                var genericParam = new CilGenericParam(cursor, Module, index);
                cursor.Advance(2);
                var flags = cursor.ReadUInt16AndAdvance();

                // The module's coded index size decides whether the owner is read as 2 or 4 bytes.
                var ownerCodedIndex = Module.GetCodedIndexSize(CilCodedIndexType.TypeOrMethodDef) == 2 ? cursor.ReadUInt16AndAdvance() : cursor.ReadUInt32AndAdvance();
                var owner = new CilTypeOrMethodDefCodedIndex(ownerCodedIndex);
                cursor.Advance(Module.StringHeapIndexSize);

                // Per-parameter hash: a fixed seed, then the flags, then the constraint hash for
                // this row. The number and name columns are not included.
                var constraintHash = new FNV64(2166136261);
                constraintHash.AddToHash(flags);
                constraintHash.AddToHash(genericParam.ConstraintHash);

                // Owners that are TypeDefs go to the type index; every other owner goes to the
                // method index, keyed by the owner's row.
                if (owner.ScopeType == CilTypeOrMethodDefIndexType.TypeDef)
                    typeIndex.AddIndexEntry(owner.TableIndex, genericParam, constraintHash.Value);
                else
                    methodIndex.AddIndexEntry(owner.TableIndex, genericParam, constraintHash.Value);
            }

            // The two fields are assigned one after the other. A caller racing the build can see
            // one set and the other still null, and will then rebuild both.
            _genericParamsByTypeDefTableIndex = typeIndex;
            _genericParamsByMethodDefTableIndex = methodIndex;
        }

        public CilChainedHashedIndexEnumerable<CilGenericParam> GetGenericParametersForTypeDefinition(uint typeDefTableIndex)
        {
            if (_genericParamsByTypeDefTableIndex == null)
                buildIndexes();

            return _genericParamsByTypeDefTableIndex.GetItems(typeDefTableIndex);
        }

        public CilChainedHashedIndexEnumerable<CilGenericParam> GetGenericParametersForMethodDefinition(uint methodDefinitionTableIndex)
        {
            if (_genericParamsByMethodDefTableIndex == null)
                buildIndexes();

            return _genericParamsByMethodDefTableIndex.GetItems(methodDefinitionTableIndex);
        }

        public ulong GetGenericParameterHashTypeDefinition(uint typeDefTableIndex)
        {
            if (_genericParamsByTypeDefTableIndex == null)
                buildIndexes();

            return _genericParamsByTypeDefTableIndex.GetHashOfAllItemsForKey(typeDefTableIndex);
        }

        public ulong GetGenericParameterHashForMethodDefinition(uint methodDefTableRowIndex)
        {
            if (_genericParamsByMethodDefTableIndex == null)
                buildIndexes();

            return _genericParamsByMethodDefTableIndex.GetHashOfAllItemsForKey(methodDefTableRowIndex);
        }

        /// <summary>
        /// Answers from the lazily built method index: true when that index holds an entry for this
        /// MethodDef row.
        /// </summary>
        public bool CheckMethodHasGenericParameters(uint methodDefTableRowIndex)
        {
            if (_genericParamsByMethodDefTableIndex == null)
                buildIndexes();

            return _genericParamsByMethodDefTableIndex.HasItems(methodDefTableRowIndex);
        }

        public bool CheckTypeHasGenericParameters(uint typeDefTableRowIndex)
        {
            if (_genericParamsByTypeDefTableIndex == null)
                buildIndexes();

            return _genericParamsByTypeDefTableIndex.HasItems(typeDefTableRowIndex);
        }
    }
}
