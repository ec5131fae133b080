/*
 * Copies a method's sequence points blob into an extension buffer while remapping each IL offset
 * from the source method to its rewritten copy. RebuildBlob walks the source records in order. It
 * copies line, column and document data unchanged but recomputes each offset delta against the
 * previous target offset. Before each record it emits hidden records for the ignored offsets,
 * pulled one at a time from CilReusableIgnoredDebugStatementOffsets, that fall before the new
 * target offset.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public struct CilPortableSequencePointBlobRebuilder
    {
        private CilManipulationBuffer _blobExtensionBuffer;
        private CilAddress _cursor;
        private uint _blobSize;
        private uint _blobEndOffset;

        private bool _headerHasBeenRead;
        private bool _hiddenSequencePointsWritten;
        /// <summary>
        /// Previous offsets in the source and in the rewritten code; deltas are read against the
        /// first and written against the second.
        /// </summary>
        private uint _lastSourceInstructionOffset;
        private uint _lastTargetInstructionOffset;
        /// <summary>
        /// -1 means no visible record has been seen yet, so the next start line and column are
        /// stored as absolute values.
        /// </summary>
        private int _lastStartLine;
        private int _lastStartColumn;

        /// <summary>
        /// Next ignored offset to turn into a hidden record; it is replaced by the following one
        /// each time a hidden record is written.
        /// </summary>
        private uint _ignoredOffset;

        private ICopiedInstructionMap _localCopiedInstructionMap;
        /// <summary>
        /// Zero means the blob header carries the initial document, which is then read and copied;
        /// a nonzero value means the header has none.
        /// </summary>
        private uint _documentRowIndex;
        private CilReusableIgnoredDebugStatementOffsets _ignoredOffsets;

        public CilPortableSequencePointBlobRebuilder(CilManipulationBuffer blobExtensionBuffer, CilAddress sequencePointsBlobAddress, ICopiedInstructionMap localCopiedInstructionMap, uint documentRowIndex, CilReusableIgnoredDebugStatementOffsets ignoredOffsets)
        {
            _blobExtensionBuffer = blobExtensionBuffer;
            _documentRowIndex = documentRowIndex;
            _hiddenSequencePointsWritten = false;

            _cursor = sequencePointsBlobAddress;
            _blobSize = _cursor.ReadCompressedUInt32AndAdvance();
            _blobEndOffset = _cursor.Offset + _blobSize;

            _headerHasBeenRead = false;
            _lastSourceInstructionOffset = 0;
            _lastTargetInstructionOffset = 0;
            _lastStartLine = -1;
            _lastStartColumn = -1;

            _localCopiedInstructionMap = localCopiedInstructionMap;
            _ignoredOffsets = ignoredOffsets;
            _ignoredOffset = ignoredOffsets.GetNextIgnoredDebugStatementOffset();
        }

        public void RebuildBlob()
        {
            while (_cursor.Offset < _blobEndOffset)
            {
                _hiddenSequencePointsWritten = false;

                uint deltaSourceOffset;
                uint sourceInstructionOffset;

                if (!_headerHasBeenRead)
                {
                    _blobExtensionBuffer.WriteCompressedUInt32(_cursor.ReadCompressedUInt32AndAdvance());

                    if (_documentRowIndex == 0)
                    {
                        _documentRowIndex = _cursor.ReadCompressedUInt32AndAdvance();
                        _blobExtensionBuffer.WriteCompressedUInt32(_documentRowIndex);
                    }
                    
                    // The first record's offset is absolute rather than a delta, and its rewritten
                    // delta is taken against a previous target of zero.
                    sourceInstructionOffset = _cursor.ReadCompressedUInt32AndAdvance();
                    _headerHasBeenRead = true;
                }
                else
                {
                    deltaSourceOffset = _cursor.ReadCompressedUInt32AndAdvance();
                    // A zero delta marks a document change: the zero and the new document row are
                    // copied, and the real delta follows them.
                    while (deltaSourceOffset == 0)
                    {
                        _blobExtensionBuffer.WriteCompressedUInt32(0);

                        _documentRowIndex = _cursor.ReadCompressedUInt32AndAdvance();
                        _blobExtensionBuffer.WriteCompressedUInt32(_documentRowIndex);

                        deltaSourceOffset = _cursor.ReadCompressedUInt32AndAdvance();
                    }

                    sourceInstructionOffset = _lastSourceInstructionOffset + deltaSourceOffset;                
                }

                // Example: if source offsets 0, 6 and 10 map to 0, 8 and 14, the written deltas
                // are 0, 8 and 6.
                var targetInstructionOffset = _localCopiedInstructionMap.GetTargetDebugInstructionOffsetFromSourceInstructionOffset(sourceInstructionOffset);

                // Runs before the delta is computed, because it moves _lastTargetInstructionOffset
                // to each hidden record it writes.
                writeHiddenSequencePoints(targetInstructionOffset);

                var deltaRebuiltOffset = targetInstructionOffset - _lastTargetInstructionOffset;
                _blobExtensionBuffer.WriteCompressedUInt32(deltaRebuiltOffset);

                _lastSourceInstructionOffset = sourceInstructionOffset;
                _lastTargetInstructionOffset = targetInstructionOffset;

                var deltaLine = _cursor.ReadCompressedUInt32AndAdvance();
                _blobExtensionBuffer.WriteCompressedUInt32(deltaLine);

                int deltaColumn;
                // The column delta is unsigned when the line delta is zero and signed otherwise,
                // and it is rewritten in the same form so the copy decodes the same way.
                if (deltaLine == 0)
                {
                    deltaColumn = (int) _cursor.ReadCompressedUInt32AndAdvance();
                    _blobExtensionBuffer.WriteCompressedUInt32((uint) deltaColumn);
                }
                else
                {
                    deltaColumn = _cursor.ReadCompressedSignedInt32AndAdvance();
                    _blobExtensionBuffer.WriteCompressedSignedInt32(deltaColumn);
                }
                
                // Zero line and column deltas mark a hidden record, which carries no start line or
                // column.
                if (deltaLine != 0 || deltaColumn != 0)
                    writeStartLineAndColumn();
            }
        }

        private void writeHiddenSequencePoints(uint targetInstructionOffset)
        {
            // Example: last target 4, ignored offsets 6 and 9, and target 12 give hidden deltas 2
            // and 3, then a record delta of 3.
            while (_ignoredOffset < targetInstructionOffset)
            {
                var hiddenDeltaRebuiltOffset = _ignoredOffset - _lastTargetInstructionOffset;

                _blobExtensionBuffer.WriteCompressedUInt32(hiddenDeltaRebuiltOffset);
                // Zero line and column deltas make this a hidden record.
                _blobExtensionBuffer.WriteCompressedUInt32(0);
                _blobExtensionBuffer.WriteCompressedUInt32(0);

                _lastTargetInstructionOffset = _ignoredOffset;
                _hiddenSequencePointsWritten = true;

                _ignoredOffset = _ignoredOffsets.GetNextIgnoredDebugStatementOffset();
            }
        }

        private void writeStartLineAndColumn()
        {
            uint startLine;
            uint startColumn;

            if (_lastStartLine < 0)
            {
                startLine = _cursor.ReadCompressedUInt32AndAdvance();
                _blobExtensionBuffer.WriteCompressedUInt32(startLine);
                startColumn = _cursor.ReadCompressedUInt32AndAdvance();
                _blobExtensionBuffer.WriteCompressedUInt32(startColumn);
            }
            else
            {
                var deltaStartLine = _cursor.ReadCompressedSignedInt32AndAdvance();
                _blobExtensionBuffer.WriteCompressedSignedInt32(deltaStartLine);
                startLine = (uint)(deltaStartLine + _lastStartLine);

                var deltaStartColumn = _cursor.ReadCompressedSignedInt32AndAdvance();
                _blobExtensionBuffer.WriteCompressedSignedInt32(deltaStartColumn);
                startColumn = (uint)(deltaStartColumn + _lastStartColumn);
            }

            _lastStartLine = (int) startLine;
            _lastStartColumn = (int) startColumn;
        }
    }
}
