/*
 * Walks a block's line entries, 8 bytes each, together with the parallel 4-byte column entries
 * that start right after them. Each step yields a CilLegacyPdbStatement without allocating, and
 * Current decodes it again on every read.
 */
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacyPdbStatementEnumerator : IEnumerator<CilLegacyPdbStatement>
    {
        private CilAddress _linesAddress;
        private CilAddress _columnsAddress;
        private uint _linesEndOffset;
        private readonly bool _hasColumnData;
        private bool _isFirst;

        public CilLegacyPdbStatementEnumerator(CilAddress address, uint count, bool hasColumnData)
        {
            _linesAddress = address;
            // Columns begin after count 8-byte line entries, and that same address marks where the
            // line entries end.
            _columnsAddress = address + count*8;
            _linesEndOffset = _columnsAddress.Offset;
            _hasColumnData = hasColumnData;
            _isFirst = true;
        }
        
        public CilLegacyPdbStatement Current
        {
            get
            {
                var statement = new CilLegacyPdbStatement();
                statement.Offset = _linesAddress.ReadUInt32();
                var lineAndSpanSize = (_linesAddress + 4).ReadUInt32();
                statement.LineBegin = lineAndSpanSize & 0x00FFFFFF;
                statement.LineEnd = statement.LineBegin + ((lineAndSpanSize & 0x7F000000) >> 24);

                // Without column data both columns stay 0 and _columnsAddress is never read.
                if (_hasColumnData)
                {
                    statement.ColumnBegin = _columnsAddress.ReadUInt16();
                    statement.ColumnEnd = (_columnsAddress + 2).ReadUInt16();
                }

                return statement;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return Current;
            }
        }

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            // The first call stays on the first entry, and later calls step both cursors together;
            // a count of 0 returns false at once.
            if (_isFirst)
            {
                _isFirst = false;
            }
            else
            {
                _linesAddress.Advance(8);
                _columnsAddress.Advance(4);
            }

            if (_linesAddress.Offset >= _linesEndOffset)
                return false;
            
            return true;
        }

        public void Reset()
        {
            throw new System.NotImplementedException();
        }
    }
}
