/*
 * Wraps the MethodDef metadata table and creates a CilMethodDefinition for each row. It also owns
 * per-row arrays in which CilMethodDefinition caches its hashes and side-effect results. A map
 * from method id to row index is built lazily on the first GetMethodById call.
 */
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Methods
{
    public class CilMethodDefTable : CilTable<CilMethodDefinition, CilModule>
    {
        private volatile Dictionary<ulong, uint> _methodRowIndexesById;
        public ulong[] MethodPartialIdCache;
        public ulong[] MethodImpactHashCache;
        public ulong[] MethodImpactIdHashCache;
        public MethodSideEffectState[] MethodSideEffectStateByTableRowIndex;

        public CilMethodDefTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
            // The arrays hold NumberOfRows + 1 entries, so any row index up to NumberOfRows can
            // index them directly.
            MethodPartialIdCache = new ulong[tableInfo.NumberOfRows + 1];
            MethodImpactHashCache = new ulong[tableInfo.NumberOfRows + 1];
            MethodImpactIdHashCache = new ulong[tableInfo.NumberOfRows + 1];
            MethodSideEffectStateByTableRowIndex = new MethodSideEffectState[tableInfo.NumberOfRows + 1];
        }

        protected override CilMethodDefinition ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilMethodDefinition(Module, rowAddress, tableRowIndex);
        }

        public CilMethodDefinition? GetMethodById(ulong methodId)
        {
            if (_methodRowIndexesById == null)
            {
                // The map is filled in a local and only stored in the volatile field once
                // complete, so a reader sees either null or the full map. Two threads may both
                // build it. If two rows share an id, the later row wins.
                var methodRowIndexesById = new Dictionary<ulong, uint>((int)TableInfo.NumberOfRows);
                foreach (var methodDefinition in this)
                    methodRowIndexesById[methodDefinition.GetId()] = methodDefinition.TableRowIndex;

                _methodRowIndexesById = methodRowIndexesById;
            }

            uint tableRowIndex;
            // An unknown id returns null.
            if (_methodRowIndexesById.TryGetValue(methodId, out tableRowIndex))
                return GetRowByIndex(tableRowIndex);

            return null;
        }
    }
}
