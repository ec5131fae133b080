/*
 * Walks variable-length symbol records, each a 16-bit length, a 16-bit type and a body, and stops
 * at the first record whose start reaches the end offset. Only records whose type passes the
 * filter are yielded, and Current builds a new value from the body address on every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public struct CilLegacySymbolRecordEnumerator<TRecordType> : IEnumerator<TRecordType>
    {
        private CilAddress _position;
        private readonly uint _endOffset;
        private readonly Func<ushort, bool> _recordFilter;
        private readonly Func<CilAddress, TRecordType> _constructor;
        private bool _isFirst;

        public CilLegacySymbolRecordEnumerator(CilAddress recordRangeStart, uint rangeEndOffset, Func<ushort, bool> recordFilter, Func<CilAddress, TRecordType> constructor)
        {
            _position = recordRangeStart;
            _endOffset = rangeEndOffset;
            _recordFilter = recordFilter;
            _constructor = constructor;
            _isFirst = true;
        }

        public TRecordType Current => _constructor(_position + 4);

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

        /// <summary>
        /// A record of type 0x1103 is left by jumping to its scope's EndPosition, which skips
        /// everything nested inside it. Any other record advances by 2 plus its length, so a length
        /// of 14 moves 16 bytes.
        /// </summary>
        private void advanceToNextRecord()
        {
            var thisType = (_position + 2).ReadUInt16();

            if (thisType == 0x1103)
            {
                var scope = new CilLegacyPdbScope(_position + 4);
                _position = _position.Goto(scope.EndPosition);
            }
            else
            {
                var length = _position.ReadUInt16(); 
                _position.Advance(2u + length);
            }
        }

        public bool MoveNext()
        {
            // The first call tests the starting record without moving; later calls first step past
            // the record last yielded.
            if (_isFirst)
            {
                _isFirst = false;
            }
            else
            {
                advanceToNextRecord();
            }

            // Non-matching records are skipped in a loop, so one call may pass many records.
            while (true)
            {
                if (_position.Offset >= _endOffset)
                    return false;

                var thisType = (_position + 2).ReadUInt16();
                if (_recordFilter(thisType))
                    return true;

                advanceToNextRecord();
            }
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
