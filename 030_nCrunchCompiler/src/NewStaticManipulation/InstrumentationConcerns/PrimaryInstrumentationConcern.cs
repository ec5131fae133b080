/*
 * Shared base for concerns that insert a per-line marker. As instructions are walked, it finds
 * each instruction's sequence point, resolves that point's document to a code file id and maps the
 * source line to a marker index. The subclass then emits its marker code through AddInstructions,
 * ahead of that instruction. The resolved document is cached across methods in _currentDocumentId,
 * while BeginMethodInstrumentation must run first for each method to bind the context and reset
 * per-method state. Each emitted marker also sets the output's line flag and class method id at
 * that index.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.NewStaticManipulation.ExecutionRequestProcessing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.NewStaticManipulation.InstrumentationConcerns
{
    public abstract class PrimaryInstrumentationConcern : IInstrumentationConcern
    {
        protected MethodInstrumentationContext _context;
        /// <summary>
        /// Last sequence point handled; consecutive instructions of the same point produce only one
        /// marker.
        /// </summary>
        private CilSequencePoint? _lastSequencePoint;
        private ComponentSourceLineMap.SourceLineRange _lineRange;
        private ParsedInstrumentationDirectives _directives;
        protected uint _firstInstructionOffset;

        /// <summary>
        /// MaxValue forces a document lookup on the first sequence point after
        /// CheckDoesApplyForAssembly.
        /// </summary>
        private ulong _currentDocumentId = ulong.MaxValue;
        private MemberId? _currentCodeFileId;

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            _currentDocumentId = ulong.MaxValue;
            return true;
        }

        public virtual void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            _context = context;
            _firstInstructionOffset = context.Method.Body.FirstInstructionAddress.Offset;
            _lastSequencePoint = null;
        }

        public virtual InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            if (_context.SequencePointIndex == null)
                return InstructionInstrumentationResult.OK;

            // Sequence points are keyed by offset from the start of the method body.
            var sequencePoint = _context.SequencePointIndex.GetSequencePoint(_context.CurrentInstruction.Address.Offset - _firstInstructionOffset);
            if (sequencePoint.IsIrrelevant || (_lastSequencePoint.HasValue && sequencePoint.Equals(_lastSequencePoint)))
                return InstructionInstrumentationResult.OK;

            _lastSequencePoint = sequencePoint;
            if (sequencePoint.DocumentId != _currentDocumentId)
            {
                _currentDocumentId = sequencePoint.DocumentId;

                var documentName = _context.SequencePointHandler.ReadDocumentName(sequencePoint.DocumentId);

                // Cleared first so an unresolved document produces no markers; the stale
                // _lineRange and _directives are then ignored by the check below.
                _currentCodeFileId = null;
                if (documentName != null)
                {
                    if (FilePath.IsValidAbsolutePath(documentName))
                    {
                        var originalCodeFilePath = FilePath.FromAbsolutePath(documentName);

                        // The document path is mapped through the workspace-path table before the
                        // code file id is looked up.
                        var workspaceFilePath = _context.CodeFilePathsByWorkspaceFilePath.TryGet(originalCodeFilePath);

                        if (workspaceFilePath != null)
                        {
                            if (_context.CodeFileIdsByFilePath.TryGetValue(workspaceFilePath, out var codeFileId))
                            {
                                _currentCodeFileId = codeFileId;
                                _lineRange = _context.LineMap.GetSourceLineRangeForCodeFile(codeFileId);

                                _directives = _context.InstrumentationDirectivesByCodeFileId?.TryGet(_currentCodeFileId.Value);
                            }
                        }
                    }
                }
            }

            if (_currentCodeFileId.HasValue && _lineRange != null)
            {
                var componentLine = _lineRange.GetMarkerIndexForSourceLine((int)sequencePoint.StartLine);
                // Marker indices outside the output arrays are skipped.
                if (componentLine >= 0 && componentLine < _context.Output.SourceLines.Length)
                {
                    // Directives use zero-based lines, hence StartLine - 1; a disallowed line
                    // emits nothing and is not flagged.
                    if (_directives != null && _directives.IsInstrumentationDisallowed((int)sequencePoint.StartLine - 1))
                        return InstructionInstrumentationResult.OK;

                    // The marker is emitted at the current target offset, before the original
                    // instruction, and is hidden from the debugger.
                    _context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();
                    AddInstructions(componentLine);
                    _context.Output.SourceLines[componentLine] = true;
                    _context.Output.ClassMethodIds[componentLine] = _context.ClassMethodId;
                }
            }

            return InstructionInstrumentationResult.OK;
        }

        protected abstract void AddInstructions(int coverageMarkerIndex);

        public abstract ushort MinimumStackSizeNeeded { get; }

        public virtual void AddInitialInstructions(MethodInstrumentationContext context)
        {
        }

        public virtual void FinaliseMethod()
        {
        }

        public virtual void CompleteMethodInstrumentation()
        {
        }
    }
}
