/*
 * Presents a range of rows from one metadata table as an enumerable struct, building each row on
 * demand from the module, the row's address and its 1-based index. The constructor clamps the
 * range to the table, and the enumerator walks it through GetRowByIndex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilTableSection<TRowType> : IEnumerable<TRowType>
    {
        private readonly CilModule module;
        private readonly CilTableInfo tableInfo;
        private readonly uint startIndex;
        private readonly uint endIndex;
        private readonly Func<CilModule, CilAddress, uint, TRowType> rowBuilder;

        public CilTableSection(CilModule module, CilTableInfo tableInfo, uint startIndex, uint endIndex, Func<CilModule, CilAddress, uint, TRowType> rowBuilder)
        {
            this.module = module;
            this.tableInfo = tableInfo;
            this.rowBuilder = rowBuilder;

            if (this.tableInfo.NumberOfRows == 0)
            {
                this.startIndex = this.endIndex = 0;
                return;
            }

            this.startIndex = startIndex;

            // Row indices start at 1, so one past the last row is NumberOfRows + 1, and a larger
            // end is cut back to it: 10 rows with end 50 gives 11.
            uint allRowsEndIndex = tableInfo.NumberOfRows + 1;
            this.endIndex = endIndex >= allRowsEndIndex ? allRowsEndIndex : endIndex;
        }

        public TRowType GetRowByIndex(uint tableRowIndex)
        {
            // Row 3 with 6-byte rows starts 12 bytes past the table address.
            return rowBuilder(this.module, tableInfo.TableAddress + ((tableRowIndex - 1) * this.tableInfo.SizePerRowInBytes), tableRowIndex);
        }

        public CilTableEnumerator<TRowType> GetEnumerator()
        {
            return new CilTableEnumerator<TRowType>(this.startIndex, this.endIndex, this.GetRowByIndex);
        }

        public TRowType First
        {
            get
            {
                CilTableEnumerator<TRowType> enumerator = this.GetEnumerator();
                enumerator.MoveNext();
                return enumerator.Current;
            }
        }

        IEnumerator<TRowType> IEnumerable<TRowType>.GetEnumerator()
        {
            // Returning the struct enumerator through an interface boxes it, so the boxing
            // restriction check runs first.
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return this.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return this.GetEnumerator();
        }
    }
}
