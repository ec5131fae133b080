/*
 * Decodes a sequence points blob into CilPortableSequencePoint values one record at a time,
 * turning its delta encoding back into absolute offsets and start positions. MoveNext reads
 * through a local cursor copy and commits it only after a whole record has been decoded. It uses
 * the previous point's Offset and the last visible start line and column as the bases for the next
 * deltas. Hidden records come out with document row 0 and no position, and they leave the start
 * line and column bases unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public struct CilPortableSequencePointEnumerator : IEnumerator<CilPortableSequencePoint>
    {
        private CilAddress _currentSequencePointAddress;
        private CilAddress _blobEndAddress;
        private CilPortableSequencePoint _current;
        private uint _documentRowIndex;

        /// <summary>
        /// Decoding state carried between calls: whether the header has been consumed, and the last
        /// visible start position, which stays -1 until one is seen.
        /// </summary>
        private bool _headerHasBeenRead;
        private int _lastStartLine;
        private int _lastStartColumn;

        public CilPortableSequencePointEnumerator(CilAddress blobAddress, uint documentRowIndex)
        {
            var blobSize = blobAddress.ReadCompressedUInt32AndAdvance();

            _currentSequencePointAddress = blobAddress;
            _blobEndAddress = _currentSequencePointAddress + blobSize;

            _current = new CilPortableSequencePoint();
            _documentRowIndex = documentRowIndex;

            _headerHasBeenRead = false;
            _lastStartLine = _lastStartColumn = -1;
        }

        public CilPortableSequencePoint Current => _current;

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
            if (_currentSequencePointAddress.Offset >= _blobEndAddress.Offset)
                return false;

            var cursor = _currentSequencePointAddress;

            uint sourceInstructionOffset;

            if (!_headerHasBeenRead)
            {
                // Skips the header's first compressed value without using it.
                cursor.AdvanceOverCompressedUInt32();

                // Only a zero row index means the header holds the initial document.
                if (_documentRowIndex <= 0)
                    _documentRowIndex = cursor.ReadCompressedUInt32AndAdvance();

                // The first offset is absolute rather than a delta.
                sourceInstructionOffset = cursor.ReadCompressedUInt32AndAdvance();

                _headerHasBeenRead = true;
            }
            else
            {
                sourceInstructionOffset = cursor.ReadCompressedUInt32AndAdvance();

                // A zero delta introduces a document change record: the new row, then the real
                // delta.
                while (sourceInstructionOffset == 0)
                {
                    _documentRowIndex = cursor.ReadCompressedUInt32AndAdvance();
                    sourceInstructionOffset = cursor.ReadCompressedUInt32AndAdvance();
                }

                // Example: a previous Offset of 0x10 and a delta of 6 give 0x16.
                sourceInstructionOffset += _current.Offset;
            }

            var deltaLine = cursor.ReadCompressedUInt32AndAdvance();

            // The column delta is unsigned on a single-line span and signed otherwise.
            var deltaColumn = deltaLine == 0
                ? (int)cursor.ReadCompressedUInt32AndAdvance()
                : cursor.ReadCompressedSignedInt32AndAdvance();

            if (deltaLine == 0 && deltaColumn == 0)
            {
                _current = new CilPortableSequencePoint
                {
                    Offset = sourceInstructionOffset,
                    DocumentTableRowIndex = 0
                };
            }
            else
            {
                uint startLine;
                uint startColumn;
                // The first visible point stores absolute start values; later points add signed
                // deltas to the last start, e.g. last column 8 plus delta -4 gives 4.
                if (_lastStartLine < 0)
                {
                    startLine = cursor.ReadCompressedUInt32AndAdvance();
                    startColumn = cursor.ReadCompressedUInt32AndAdvance();
                }
                else
                {
                    startLine = (uint)(cursor.ReadCompressedSignedInt32AndAdvance() + _lastStartLine);
                    startColumn = (uint)(cursor.ReadCompressedSignedInt32AndAdvance() + _lastStartColumn);
                }

                _current = new CilPortableSequencePoint
                {
                    Offset = sourceInstructionOffset,
                    Lines = deltaLine,
                    Columns = deltaColumn,
                    StartLine = startLine,
                    StartColumn = startColumn,
                    DocumentTableRowIndex = _documentRowIndex
                };

                _lastStartLine = (int) startLine;
                _lastStartColumn = (int) startColumn;

            }

            _currentSequencePointAddress = cursor;
            return true;
        }

        public void Reset()
        {
            throw new NotImplementedException();
        }
    }
}
