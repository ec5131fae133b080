using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Symbols.Legacy.Writer;
using System;
using nCrunch.Common.Containers;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacySequencePointDefiner
    {
        private const int _baseSequencePointCount = 200;

        private CilLegacySymbolWriter _writer;
        /// <summary>
        /// The five arrays always share one length and one index per point, and
        /// ensureOffsetsBufferCanHoldStatement resizes them together.
        /// </summary>
        private int[] _offsets = new int[_baseSequencePointCount];
        private int[] _lines = new int[_baseSequencePointCount];
        private int[] _columns = new int[_baseSequencePointCount];
        private int[] _endLines = new int[_baseSequencePointCount];
        private int[] _endColumns = new int[_baseSequencePointCount];

        public CilLegacySequencePointDefiner(CilLegacySymbolWriter writer)
        {
            _writer = writer;
        }

        public void DeclareSequencePoints(ICopiedInstructionMap localCopiedInstructionMap, CilLegacyStatementSection section, CilReusableIgnoredDebugStatementOffsets ignoredOffsets)
        {
            // Rewinding first lets one ignored-offset list serve every call. The cursor then
            // persists across all blocks of the section, so each ignored offset is emitted once,
            // into whichever block first passes it.
            ignoredOffsets.ResetPosition();
            var currentIgnoredDebugStatementOffset = ignoredOffsets.GetNextIgnoredDebugStatementOffset();

            foreach (var block in section)
            {
                var statementCount = 0;
                foreach (var statement in block)
                {
                    var naturalOffset = statement.Offset;

                    // Statements at or beyond the source method's code size have no instruction to
                    // map and are dropped.
                    if (naturalOffset >= localCopiedInstructionMap.SourceMethodCodeSize)
                        continue;

                    var offset = localCopiedInstructionMap.GetTargetDebugInstructionOffsetFromSourceInstructionOffset(naturalOffset);

                    // Ignored offsets below this statement's mapped offset are written first,
                    // which keeps entries in ascending target order provided both inputs ascend.
                    for (; currentIgnoredDebugStatementOffset < offset; currentIgnoredDebugStatementOffset = ignoredOffsets.GetNextIgnoredDebugStatementOffset())
                    {
                        ensureOffsetsBufferCanHoldStatement(statementCount);
                        _offsets[statementCount] = (int)currentIgnoredDebugStatementOffset;
                        _lines[statementCount] = 0xFEEFEE;
                        _columns[statementCount] = 0;
                        _endLines[statementCount] = 0;
                        _endColumns[statementCount] = 0;
                        statementCount++;
                    }

                    ensureOffsetsBufferCanHoldStatement(statementCount);
                    _offsets[statementCount] = (int) offset;
                    _lines[statementCount] = (int) statement.LineBegin;
                    _columns[statementCount] = statement.ColumnBegin;
                    _endLines[statementCount] = (int) statement.LineEnd;
                    _endColumns[statementCount] = statement.ColumnEnd;
                    statementCount++;
                }

                // After the block's last statement, the remaining ignored offsets below the target
                // code size are flushed into the same block.
                var nextNaturalOffset = localCopiedInstructionMap.TargetMethodCodeSize;

                for (; currentIgnoredDebugStatementOffset < nextNaturalOffset; currentIgnoredDebugStatementOffset = ignoredOffsets.GetNextIgnoredDebugStatementOffset())
                {
                    ensureOffsetsBufferCanHoldStatement(statementCount);
                    _offsets[statementCount] = (int)currentIgnoredDebugStatementOffset;
                    _lines[statementCount] = 0xFEEFEE;
                    _columns[statementCount] = 0;
                    _endLines[statementCount] = 0;
                    _endColumns[statementCount] = 0;
                    statementCount++;
                }

                if (statementCount > 0)
                {
                    // Documents are keyed by the module stream index in the high 32 bits and the
                    // block's document id in the low 32; a block whose document is not found is
                    // dropped.
                    var document = _writer.Documents.TryGet(((ulong)section.DbiModuleStreamIndex << 32) | block.DocumentIdInDbiModule);
                    if (document != null)
                        _writer.DefineSequencePoints(document, statementCount, _offsets, _lines, _columns, _endLines, _endColumns);
                }
            }
        }

        private void ensureOffsetsBufferCanHoldStatement(int statementIndex)
        {
            if (statementIndex >= _offsets.Length)
            {
                // 200 grows to 300, then 450; one step always suffices because callers pass an
                // index at most one past the last slot.
                var newSize = (int) (_offsets.Length*1.5);
                Array.Resize(ref _offsets, newSize);
                Array.Resize(ref _lines, newSize);
                Array.Resize(ref _columns, newSize);
                Array.Resize(ref _endLines, newSize);
                Array.Resize(ref _endColumns, newSize);
            }
        }
    }
}
