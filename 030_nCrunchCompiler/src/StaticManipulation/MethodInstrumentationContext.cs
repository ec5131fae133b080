/*
 * Holds the mutable state for instrumenting one method at a time: the method and type being
 * rewritten, the instruction cursor, sequence point and source line tracking, inline directive
 * lookups, runtime data inspection scope data, and the shared output. Fields are public and set by
 * the caller. Reset clears only the return rewrite positions, the code end offset, the directive
 * counter and the two cached flags. Every other field keeps its value from the previous method
 * unless it is reassigned.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation
{
    public class MethodInstrumentationContext
    {
        public CilMethodReplacementOperation ReplacementOperation;
        public CilTypeDefinition Type;
        public CilMethodDefinition Method;
        public CilInstruction CurrentInstruction;
        public CilInstruction PreviousInstruction;
        public Code CurrentInstructionCode;
        public ImportedNCrunchRuntimeAssembly ImportedRuntimeAssembly;
        public bool IsRuntimeAsyncAwait;
        public ushort RdiOuterScopeFrameIndexVariable;
        public MethodReturnRewritePositions ReturnRewritePositions;
        public ICilSequencePointIndex SequencePointIndex;
        public ICilSequencePointHandler SequencePointHandler;
        public uint ComponentId;
        public IDictionary<FilePath, MemberId> CodeFileIdsByFilePath;
        public IDictionary<FilePath, FilePath> CodeFilePathsByWorkspaceFilePath;
        public Dictionary<MemberId, ParsedInlineDirectives> InstrumentationDirectivesByCodeFileId;
        public ComponentSourceLineMap LineMap;
        public InstrumentationOutput Output;
        public RdiMethodInstructionScopeIndex InstructionScopeIndex;
        public RdiComponentStructure ComponentStructure;
        public RegisteredRdiDataTypeHandler[] DataTypeHandlers;
        public bool IsInstanceConstructor;
        public ulong ClassMethodId;
        public uint? MethodCodeEndOffset;
        public uint? ReplacedInstructionNewDebugOffset;
        public int SequencePointsDisallowedByDirective;
        public int SequencePointsProcessed;
        public CilSequencePoint FirstSequencePoint;
        public CilSequencePoint? CurrentSequencePoint;
        public uint FirstInstructionOffset;
        public ulong LastDocumentId;

        public MemberId? ComponentMemberIdForSequencePoint;
        public SourceLineRange CurrentSourceLineRange;
        public ParsedInlineDirectives CurrentDirectives;
        public bool IsMarkedSourceLine;        
        public bool RdiDisabledForMethod;
        public bool TypeIsAsyncStateMachine;
        public int CoverageMarkerIndex;
        public uint CurrentOffset;
        public uint RdiCurrentScopeTransientId;
        public uint? RdiOuterScopeTransientId;
        public ushort RdiExistingScopeTransientIdVariable;

        /// <summary>
        /// Lazily filled caches for the two properties below; Reset sets them back to null so they
        /// are recomputed for the next Type and Method.
        /// </summary>
        private bool? _implementedOnValueType;
        private bool? _methodReturnsValue;

        /// <summary>
        /// Call this after assigning a new Type or Method, or ImplementedOnValueType and
        /// MethodReturnsValue keep answering for the previous ones. ReturnRewritePositions must be
        /// set before this runs.
        /// </summary>
        public void Reset()
        {
            ReturnRewritePositions.Reset();
            MethodCodeEndOffset = null;
            _implementedOnValueType = null;
            _methodReturnsValue = null;
            SequencePointsDisallowedByDirective = 0;
        }

        /// <summary>
        /// Reads Type.IsValueType once and keeps the answer until Reset.
        /// </summary>
        public bool ImplementedOnValueType
        {
            get
            {
                if (!_implementedOnValueType.HasValue)
                    _implementedOnValueType = Type.IsValueType;
                return _implementedOnValueType.Value;
            }
        }

        /// <summary>
        /// True when Method.BodyReturnType is non-null; computed once and kept until Reset.
        /// </summary>
        public bool MethodReturnsValue
        {
            get
            {
                if (!_methodReturnsValue.HasValue)
                    _methodReturnsValue = Method.BodyReturnType != null;
                return _methodReturnsValue.Value;
            }
        }
    }
}
