/*
 * Builds, per method, a dense array of sequence points indexed by instruction offset, and answers
 * lookups from it until the next TryIndexMethodSequencePoints call replaces the contents. The
 * array is reused and only grows.
 */
using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler.Cil.Symbols.Legacy
{
    public class CilLegacySequencePointIndex : ICilSequencePointIndex
    {
        /// <summary>
        /// A value of -1 means nothing is indexed. GetSequencePoint compares its uint argument
        /// against this int, so every offset is then out of range and gets CilSequencePoint.Null.
        /// </summary>
        private int _highestAvailableOffset;
        private CilLegacySymbolsDataSource _dataSource;
        private CilSequencePoint[] _sequencePointByInstructionOffset = new CilSequencePoint[1000];

        public CilLegacySequencePointIndex(CilLegacySymbolsDataSource dataSource)
        {
            _dataSource = dataSource;
        }

        public CilSequencePoint GetSequencePoint(uint instructionOffset)
        {
            // Offsets up to the highest statement offset are served from the array, and those
            // without a statement have StartLine 0.
            if (instructionOffset > _highestAvailableOffset)
                return CilSequencePoint.Null;

            return _sequencePointByInstructionOffset[instructionOffset];
        }

        public bool TryIndexMethodSequencePoints(CilMethodBody methodBody, uint methodTableRowIndex)
        {
            // Reset before any early return, so a failed call leaves no lookups served from the
            // previous method.
            _highestAvailableOffset = -1;
            
            CilLegacyPdbFunction function;
            if (!_dataSource.FunctionsByMethodTableIndex.TryGetValue(methodTableRowIndex, out function))
                return false;

            var codeSize = methodBody.CodeSizeInBytes;
            if (_sequencePointByInstructionOffset.Length < codeSize)
                _sequencePointByInstructionOffset = new CilSequencePoint[(int) (codeSize*1.5)];

            // Only StartLine is cleared, and only for the first codeSize slots; that zero is what
            // marks an offset as having no statement.
            for (var i = 0; i < codeSize; i++)
                _sequencePointByInstructionOffset[i].StartLine = 0;

            CilLegacyStatementSection sections;
            if (_dataSource.StatementsBySegmentOffset.TryGetValue(function.SegmentOffset, out sections))
            { 
                foreach(var section in sections)
                {
                    foreach (var statement in section)
                    {
                        if (statement.Offset < codeSize)
                        {
                            // When two statements share an offset, the later one in block order
                            // wins.
                            _sequencePointByInstructionOffset[statement.Offset] = new CilSequencePoint
                            {
                                DocumentId = ((ulong) sections.DbiModuleStreamIndex << 32) | section.DocumentIdInDbiModule,
                                StartLine = statement.LineBegin,
                                EndLine = statement.LineEnd,
                                StartColumn = statement.ColumnBegin,
                                EndColumn = statement.ColumnEnd
                            };

                            if (statement.Offset > _highestAvailableOffset)
                                _highestAvailableOffset = (int)statement.Offset;
                        }
                    }
                }
            }

            return _highestAvailableOffset >= 0;
        }
    }
}
