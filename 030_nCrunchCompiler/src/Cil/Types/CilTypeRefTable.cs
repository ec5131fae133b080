/*
 * Wraps a module's TypeRef table with lookups that are built on first use. A single pass computes
 * every row's id and fills both a dictionary from id to reference and an array from row index to
 * id. Either lookup triggers that pass if its structure is still null. An unknown id yields null
 * here, while CilTypeDefTable falls back to exported types.
 */
using System.Collections.Generic;

namespace nCrunch.Compiler.Cil.Types
{
    using nCrunch.Compiler.Cil.Tables;
    using nCrunch.Compiler.Cil.Utility;

    public class CilTypeRefTable : CilTable<CilTypeReference, CilModule>
    {
        private volatile Dictionary<ulong, CilTypeReference> _typesById;
        private volatile ulong[] _typeIdsByTableRowIndex;
        public readonly ulong[] IdHashCache;

        public CilTypeRefTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
            IdHashCache = new ulong[tableInfo.NumberOfRows + 1];
        }

        protected override CilTypeReference ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilTypeReference(Module, rowAddress, tableRowIndex);
        }

        private void buildIndex()
        {
            var typesById = new Dictionary<ulong, CilTypeReference>((int)TableInfo.NumberOfRows);
            var typeIds = new ulong[TableInfo.NumberOfRows + 1];
            // Row indexes start at 1, so slot zero stays unused; this relies on enumeration
            // yielding rows in row order.
            var tableIndex = 1;
            foreach (var type in this)
            {
                var typeId = type.GetId();
                // When ids repeat, the dictionary keeps the later row, while the array still
                // records each row's own id.
                typesById[typeId] = type;
                typeIds[tableIndex] = typeId;
                tableIndex++;
            }

            _typesById = typesById;
            _typeIdsByTableRowIndex = typeIds;
        }

        public ulong GetTypeIdByTableRowIndex(uint tableRowIndex)
        {
            // Both structures are rebuilt together, so whichever of them is null triggers the full
            // pass.
            if (_typeIdsByTableRowIndex == null)
                buildIndex();

            return _typeIdsByTableRowIndex[tableRowIndex];
        }

        public bool ContainsTypeWithId(ulong typeId)
        {
            return GetTypeReferenceById(typeId) != null;
        }

        public CilTypeReference? GetTypeReferenceById(ulong typeId)
        {
            if (_typesById == null)
                buildIndex();

            CilTypeReference resultType;
            if (_typesById.TryGetValue(typeId, out resultType))
                return resultType;

            return null;
        }
    }
}
