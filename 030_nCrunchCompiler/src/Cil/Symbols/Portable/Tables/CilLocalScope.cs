/*
 * Reads a row of the portable LocalScope table in place. The row has four table index columns
 * (method, import scope, variable list, constant list) with widths taken from the module, followed
 * by a uint32 start offset and a uint32 length. Each column's position is the sum of the widths
 * before it. LocalVariables uses the next row's variable list start to bound this scope's
 * variables.
 */
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Tables;
using static nCrunch.Compiler.Cil.CilTableId;

namespace nCrunch.Compiler.Cil.Symbols.Portable.Tables
{
    public struct CilLocalScope
    {
        public CilLocalScope(CilAddress rowAddress, CilPortableSymbolsModule module, uint tableRowIndex)
        {
            Address = rowAddress;
            Module = module;
            TableRowIndex = tableRowIndex;
        }

        public CilAddress Address;
        public CilPortableSymbolsModule Module;

        /// <remarks>
        /// One-based
        /// </remarks>
        public uint TableRowIndex;
        public uint MethodDefRowIndex => Module.ReadTableIndex(Address, MethodDebugInformation);
        public uint ImportScopeRowIndex => Module.ReadTableIndex(Address + Module.GetTableIndexSize(MethodDebugInformation), ImportScope);
        public uint VariableListRowIndex => Module.ReadTableIndex(Address + Module.GetTableIndexSize(MethodDebugInformation) + Module.GetTableIndexSize(ImportScope), LocalVariable);
        public uint ConstantListRowIndex => Module.ReadTableIndex(Address + Module.GetTableIndexSize(MethodDebugInformation) + Module.GetTableIndexSize(ImportScope) + Module.GetTableIndexSize(LocalVariable), LocalConstant);

        public static uint GetAllTableIndexSizes(CilPortableSymbolsModule module)
        {
            return
                module.GetTableIndexSize(MethodDebugInformation) +
                module.GetTableIndexSize(ImportScope) +
                module.GetTableIndexSize(LocalVariable) +
                module.GetTableIndexSize(LocalConstant);
        }

        /// <summary>
        /// With all four index widths at 2, the indices take 8 bytes, so StartOffset is read at +8
        /// and Length at +12.
        /// </summary>
        public uint StartOffset => (Address + GetAllTableIndexSizes(Module)).ReadUInt32();
        public uint Length => (Address + GetAllTableIndexSizes(Module) + 4).ReadUInt32();
        /// <summary>
        /// EndOffset is exclusive: start 10 with length 5 ends at 15, and ToString prints the same
        /// range.
        /// </summary>
        public uint EndOffset => StartOffset + Length;

        /// <remarks>
        /// Only considers the start offset.
        /// </remarks>
        public bool EnclosesScope(CilLocalScope scope)
        {
            // A scope starting at 0 with length 20 encloses one starting at 19 but not one
            // starting at 20, whatever that scope's end.
            return StartOffset <= scope.StartOffset && scope.StartOffset < EndOffset;
        }

        public CilTableSection<CilLocalVariable, CilPortableSymbolsModule> LocalVariables
        {
            get
            {
                // The variables run up to the variable list start of row TableRowIndex + 1. When
                // that row does not exist, 0xFFFFFFFF is passed as the end instead.
                var lastLocalScopeTableRowIndex = TableRowIndex + 1;
                var lastLocalScopeTable = Module.LocalScopeTable;

                var nextVariableListRowIndex = lastLocalScopeTable.IsValidIndex(lastLocalScopeTableRowIndex) ?
                    lastLocalScopeTable.GetRowByIndex(lastLocalScopeTableRowIndex).VariableListRowIndex :
                    0xFFFFFFFF;

                return new CilTableSection<CilLocalVariable, CilPortableSymbolsModule>(
                    Module,
                    Module.TableInfo[(int)CilTableId.LocalVariable],
                    VariableListRowIndex, 
                    nextVariableListRowIndex, // Local variables are sorted in order of local scope and when the next local scope has no locals (ListRowIndex == 0xFFFFFFFF), everything left will be dropped
                    (module, rowAddress, tableRowIndex) => new CilLocalVariable(module, rowAddress));
            }
        }

        public override string ToString()
        {
            return MethodDefRowIndex + ": " + StartOffset + " - " + (StartOffset + Length);
        }
    }
}
