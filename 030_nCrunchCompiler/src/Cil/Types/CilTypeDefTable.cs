/*
 * Gives fast lookups over a module's type definition rows, building each index on first use. One
 * index is a dictionary from type id to definition, filled in a single pass over the table. The
 * other is an array that maps each method definition row to the type row that owns it, derived
 * from each type's method-list column. Per-row caches are sized to the row count plus one, so a
 * table row index can address them directly. Lookups by id that miss here fall back to the
 * module's exported type table.
 */
using System.Collections.Generic;

using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Types
{
    public class CilTypeDefTable : CilTable<CilTypeDefinition, CilModule>
    {
        /// <summary>
        /// Three states fit in one byte per row, and zero, the default array value, means the flag
        /// has not been computed yet.
        /// </summary>
        private const byte ByRefLikeNotCalculated = 0;
        private const byte ByRefLikeFalse = 1;
        private const byte ByRefLikeTrue = 2;

        /// <summary>
        /// Filled completely by ensureTypeIndexExists before it is assigned, so readers see either
        /// null or a full dictionary.
        /// </summary>
        private volatile Dictionary<ulong, CilTypeDefinition> _typesById;
        /// <summary>
        /// Entry i holds the TypeDef row index that owns MethodDef row i; entry zero is filled with
        /// zero.
        /// </summary>
        private volatile uint[] _typeTableIndexesByMethodDefTableIndexes;
        /// <summary>
        /// Has one slot per row plus slot zero, so a TypeDef row index can be used as the array
        /// index without adjustment.
        /// </summary>
        public readonly ulong[] IdHashCache;
        public readonly ulong[] ImpactIdHashCache;
        private readonly byte[] _typesAreByRefLikeCache;

        public CilTypeDefTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
            IdHashCache = new ulong[tableInfo.NumberOfRows + 1];
            ImpactIdHashCache = new ulong[tableInfo.NumberOfRows + 1];
            _typesAreByRefLikeCache = new byte[tableInfo.NumberOfRows + 1];
        }

        protected override CilTypeDefinition ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilTypeDefinition(Module, rowAddress, tableRowIndex);
        }

        public bool ContainsTypeWithId(ulong typeId)
        {
            ensureTypeIndexExists();
            return _typesById.ContainsKey(typeId);
        }

        public bool IsByRefLike(CilTypeDefinition typeDef)
        {
            // The first call for a row computes the flag through CalculateIsByRefLike and stores 1
            // or 2; later calls return the stored state without recomputing.
            var cacheValue = _typesAreByRefLikeCache[typeDef.TableRowIndex];
            if (cacheValue != ByRefLikeNotCalculated)
                return cacheValue == ByRefLikeTrue;

            var isByRefLike = typeDef.CalculateIsByRefLike();
            _typesAreByRefLikeCache[typeDef.TableRowIndex] = isByRefLike ? ByRefLikeTrue : ByRefLikeFalse;
            return isByRefLike;
        }

        private void ensureTypeIndexExists()
        {
            if (_typesById == null)
            {
                // If two rows hash to the same id, the later row in enumeration order replaces the
                // earlier one.
                var typesById = new Dictionary<ulong, CilTypeDefinition>((int) TableInfo.NumberOfRows);
                foreach (var type in this)
                    typesById[type.GetId()] = type;

                _typesById = typesById;
            }
        }

        public CilTypeDefinition GetTypeById(ulong typeId)
        {
            ensureTypeIndexExists();

            CilTypeDefinition resultType;
            if (_typesById.TryGetValue(typeId, out resultType))
                return resultType;

            // Ids that are not defined in this table are resolved through the module's exported
            // type table instead.
            return Module.ExportedTypeTable.GetTypeById(typeId);
        }

        public CilTypeDefinition GetRowByMethodDefIndex(uint methodDefTableRowIndex)
        {
            if (_typeTableIndexesByMethodDefTableIndexes == null)
                indexTypesByTheirMethodDefinitionIndexes();

            // The array holds one entry for each MethodDef row plus one, so any valid one-based
            // method row index is in range.
            return GetRowByIndex(_typeTableIndexesByMethodDefTableIndexes[methodDefTableRowIndex]);
        }

        /// <summary>
        /// Each type row's method-list column gives the first MethodDef row of that type, and rows
        /// before it belong to the previous type. Example with types 1, 2 and 3 starting at methods
        /// 1, 1 and 4, and five methods: method 0 maps to 0, type 1 gets no rows, methods 1 to 3
        /// map to type 2, and methods 4 to 5 map to type 3.
        /// </summary>
        private void indexTypesByTheirMethodDefinitionIndexes()
        {
            var methodDefinitionTableRowCount = Module.MethodDefTable.TableInfo.NumberOfRows + 1;
            var indexes = new uint[methodDefinitionTableRowCount];

            var methodDefIndex = 0u;
            var currentTypeIndex = 0u;
            var nextTypeMethodIndex = 0u;
            var methodOffset = CilTypeDefinition.GetMethodIndexOffset(Module);

            foreach (var type in this)
            {
                nextTypeMethodIndex = Module.ReadTableIndex(type.RowAddress + methodOffset, CilTableId.MethodDef);

                for (; methodDefIndex < nextTypeMethodIndex; methodDefIndex++)
                    indexes[methodDefIndex] = currentTypeIndex;

                currentTypeIndex = type.TableRowIndex;
            }

            // No later type bounds the last type's methods, so every remaining method row through
            // the end of the table belongs to it.
            for (; methodDefIndex < methodDefinitionTableRowCount; methodDefIndex++)
                indexes[methodDefIndex] = currentTypeIndex;

            _typeTableIndexesByMethodDefTableIndexes = indexes;
        }
    }
}
