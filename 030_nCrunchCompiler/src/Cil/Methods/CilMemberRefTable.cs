/*
 * Holds the MemberRef metadata table and two per-row hash caches that member references fill in.
 * Both arrays have one more slot than the row count, so row indices up to NumberOfRows index them
 * directly. A zero entry marks a value that has not been computed yet.
 */
#region

using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

#endregion

namespace nCrunch.Compiler.Cil.Methods
{
    public class CilMemberRefTable : CilTable<CilMemberReference, CilModule>
    {
        public readonly ulong[] MemberImpactHashCache;
        public volatile ulong[] _methodPartialIdCache;

        public CilMemberRefTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
            MemberImpactHashCache = new ulong[tableInfo.NumberOfRows + 1];
        }

        protected override CilMemberReference ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilMemberReference(Module, rowAddress, tableRowIndex);
        }

        public ulong[] MethodPartialIdCache
        {
            get
            {
                // The partial-id cache is allocated on first access, not in the constructor.
                if (_methodPartialIdCache == null)
                    _methodPartialIdCache = new ulong[TableInfo.NumberOfRows + 1];
                return _methodPartialIdCache;
            }
        }
    }
}
