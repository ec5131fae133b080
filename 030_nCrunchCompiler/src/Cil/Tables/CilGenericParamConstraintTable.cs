/*
 * Resolves GenericParamConstraint rows. For each generic parameter row, it answers which
 * constraints that parameter has and gives a hash over them, using an index built once on the
 * first query.
 */
using System;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilGenericParamConstraintTable : CilTable<CilGenericParamConstraint, CilModule>
    {
        /// <summary>
        /// Null until buildIndex runs, then assigned in one volatile write after the index is
        /// complete. A concurrent reader sees either null, and builds again, or a finished index.
        /// </summary>
        [NonSerialized] private volatile CilChainedHashedIndex<CilGenericParamConstraint> _genericParamConstraintsByGenericParamTableIndex;

        public CilGenericParamConstraintTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        protected override CilGenericParamConstraint ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilGenericParamConstraint(rowAddress, Module);
        }

        private void buildIndex()
        {
            // Capacity is the GenericParam row count, because keys are owner rows. Each entry's
            // hash is the referenced type id of its constraint, so the per-key hash changes when a
            // constraint names a different type.
            var index = new CilChainedHashedIndex<CilGenericParamConstraint>(Module.GenericParamTable.TableInfo.NumberOfRows);
            
            foreach (var constraint in this)
                index.AddIndexEntry(constraint.Owner, constraint, constraint.Constraint.GetReferencedTypeId(Module));

            _genericParamConstraintsByGenericParamTableIndex = index;
        }

        public ulong GetHashOfConstraintsForGenericParam(uint rowIndex)
        {
            if (_genericParamConstraintsByGenericParamTableIndex == null)
                buildIndex();

            return _genericParamConstraintsByGenericParamTableIndex.GetHashOfAllItemsForKey(rowIndex);
        }

        public CilChainedHashedIndexEnumerable<CilGenericParamConstraint> GetConstraintsForGenericParam(uint rowIndex)
        {
            if (_genericParamConstraintsByGenericParamTableIndex == null)
                buildIndex();

            return _genericParamConstraintsByGenericParamTableIndex.GetItems(rowIndex);
        }
    }
}
