/*
 * Gives an enumerable view over a range of rows in one metadata table, turning each 1-based row
 * index into a row value through the supplied builder. The builder receives the module, the row's
 * address and its index, so it decides how a row is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilTableSection<TRowType, TModuleType> : IEnumerable<TRowType> where TModuleType : CilHeapContainer
    {
        private readonly TModuleType _module;
        private readonly CilTableInfo _tableInfo;
        private readonly Func<TModuleType, CilAddress, uint, TRowType> _rowBuilder;

        private readonly uint _startIndex;
        private readonly uint _endIndex;

        public CilTableSection(TModuleType module, CilTableInfo tableInfo, uint startIndex, uint endIndex, Func<TModuleType, CilAddress, uint, TRowType> rowBuilder)
        {
            _module = module;
            _tableInfo = tableInfo;
            _rowBuilder = rowBuilder;

            // An empty table forces an empty range whatever indexes are passed in.
            if (_tableInfo.NumberOfRows == 0)
            {
                _startIndex = _endIndex = 0;
                return;
            }

            _startIndex = startIndex;
            // The end is capped at NumberOfRows + 1, so with 10 rows an end of 20 becomes 11.
            _endIndex = endIndex < _tableInfo.NumberOfRows + 1 ? endIndex : _tableInfo.NumberOfRows + 1;
        }

        /// <summary>
        /// Row indexes start at 1: row 1 sits at TableAddress, and row 3 of a table with 6-byte
        /// rows sits 12 bytes past it.
        /// </summary>
        public TRowType GetRowByIndex(uint tableRowIndex)
        {
            return _rowBuilder(_module, _tableInfo.TableAddress + (tableRowIndex - 1)*_tableInfo.SizePerRowInBytes, tableRowIndex);
        }

        public CilTableEnumerator<TRowType> GetEnumerator()
        {
            return new CilTableEnumerator<TRowType>(_startIndex, _endIndex, GetRowByIndex);
        }

        public TRowType First
        {
            get
            {
                // Reads the first row of the range by advancing a fresh enumerator once.
                var enumerator = GetEnumerator();
                enumerator.MoveNext();
                return enumerator.Current;
            }
        }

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
