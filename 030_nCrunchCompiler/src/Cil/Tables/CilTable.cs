/*
 * Base for metadata tables whose rows have a fixed size. A 1-based row index maps to an address,
 * and the subclass's ResolveRow turns that address into a row struct. Enumeration yields rows 1
 * through NumberOfRows through a struct enumerator that calls GetRowByIndex.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public abstract class CilTable<TRowType, TModuleType> : IEnumerable<TRowType> where TRowType : struct where TModuleType : CilHeapContainer
    {
        public readonly CilTableInfo TableInfo;
        public readonly TModuleType Module;

        public CilTable(TModuleType module, CilTableInfo tableInfo)
        {
            TableInfo = tableInfo;
            Module = module;
        }

        protected abstract TRowType ResolveRow(CilAddress rowAddress, uint tableRowIndex);

        public bool IsValidIndex(uint tableRowIndex)
        {
            // Accepts 0 as well as 1..NumberOfRows. GetRowByIndex subtracts 1 from the index, so a
            // 0 that passes this check is not a fetchable row.
            return tableRowIndex <= TableInfo.NumberOfRows;
        }

        public CilTableEnumerator<TRowType> GetEnumerator()
        {
            return new CilTableEnumerator<TRowType>(1, TableInfo.NumberOfRows + 1, GetRowByIndex);
        }

        public TRowType GetRowByIndex(uint tableRowIndex)
        {
            // Rows are 1-based, so row 3 of a table with 6-byte rows starts 12 bytes after
            // TableAddress.
            var currentRowOffset = (tableRowIndex - 1)*TableInfo.SizePerRowInBytes;
            return ResolveRow(TableInfo.TableAddress + currentRowOffset, tableRowIndex);
        }

        /// <summary>
        /// Enumerating through the interface boxes the struct enumerator, so
        /// EnforceBoxingRestriction runs first. The public GetEnumerator lets foreach avoid the
        /// interface entirely.
        /// </summary>
        IEnumerator<TRowType> IEnumerable<TRowType>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }
}
