/*
 * Wraps the portable LocalScope table. On first lookup it builds an array giving, for each method
 * row, the first local scope row that belongs to it.
 */
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public class CilLocalScopeTable : CilTable<CilLocalScope, CilPortableSymbolsModule>
    {
        private volatile uint[] _firstLocalScopeTableRowIndexByMethodTableRowIndex;

        public CilLocalScopeTable(CilPortableSymbolsModule module, CilTableInfo tableInfo) : base(module, tableInfo) { }

        public uint GetFirstLocalScopeTableRowForMethod(uint methodDefRowIndex)
        {
            if (_firstLocalScopeTableRowIndexByMethodTableRowIndex == null)
            {
                // One scan fills the array. Rows are numbered from 1, so scopes for methods 1, 1,
                // 2 store 1 for method 1 and 3 for method 2; a method with no scope keeps 0.
                _firstLocalScopeTableRowIndexByMethodTableRowIndex = new uint[Module.TableInfo[(int)CilTableId.MethodDebugInformation].NumberOfRows + 1]; // Index 0 will be unused, rows are 1-based.
                uint index = 1;

                foreach (var localScope in this)
                {
                    if (_firstLocalScopeTableRowIndexByMethodTableRowIndex[localScope.MethodDefRowIndex] == 0) // Local scopes are ordered by MethodDefRowId
                        _firstLocalScopeTableRowIndexByMethodTableRowIndex[localScope.MethodDefRowIndex] = index;

                    index++;
                }
            }

            return _firstLocalScopeTableRowIndexByMethodTableRowIndex[methodDefRowIndex];
        }

        protected override CilLocalScope ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilLocalScope(rowAddress, Module, tableRowIndex);
        }
    }
}
