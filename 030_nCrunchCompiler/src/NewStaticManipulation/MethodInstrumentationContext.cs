/*
 * Holds all state for instrumenting one method, read and written by the instrumenter and every
 * concern. This covers the replacement being emitted, the current instruction, runtime tokens,
 * sequence point and code file lookups, and the output arrays. Fields are assigned from outside
 * before each method, and Reset clears the per-method values it owns. ImplementedOnValueType and
 * MethodReturnsValue compute their answers on first read and keep them until the next Reset.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Types;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.NewStaticManipulation
{
    public class MethodInstrumentationContext
    {
        public CilMethodReplacementOperation ReplacementOperation;
        public CilTypeDefinition Type;
        public CilMethodDefinition Method;
        public CilInstruction CurrentInstruction;
        public Code CurrentInstructionCode;
        public ImportedNCrunchRuntimeAssembly ImportedRuntimeAssembly;
        /// <summary>
        /// Positions of leave operands that must be patched once the exit code position is known.
        /// </summary>
        public MethodReturnRewritePositions ReturnRewritePositions;
        public ICilSequencePointIndex SequencePointIndex;
        public ICilSequencePointHandler SequencePointHandler;
        public uint ComponentId;
        public IDictionary<FilePath, MemberId> CodeFileIdsByFilePath;
        public IDictionary<FilePath, FilePath> CodeFilePathsByWorkspaceFilePath;
        public Dictionary<MemberId, ParsedInstrumentationDirectives> InstrumentationDirectivesByCodeFileId;
        public ComponentSourceLineMap LineMap;
        public InstrumentationOutput Output;

        public bool IsInstanceConstructor;
        public ulong ClassMethodId;
        /// <summary>
        /// Set by FinaliseMethod to the end of the protected code; while null, the performance
        /// concern's CompleteMethodInstrumentation does nothing.
        /// </summary>
        public uint? MethodCodeEndOffset;
        public uint? ReplacedInstructionOffset;

        private bool? _implementedOnValueType;
        private bool? _methodReturnsValue;

        /// <summary>
        /// Must run before each new method, or the leave positions, end offset and cached answers
        /// of the previous method would carry over.
        /// </summary>
        public void Reset()
        {
            ReturnRewritePositions.Reset();
            MethodCodeEndOffset = null;
            _implementedOnValueType = null;
            _methodReturnsValue = null;
        }

        public bool ImplementedOnValueType
        {
            get
            {
                if (!_implementedOnValueType.HasValue)
                    _implementedOnValueType = Type.IsValueType;
                return _implementedOnValueType.Value;
            }
        }

        public bool MethodReturnsValue
        {
            get
            {
                if (!_methodReturnsValue.HasValue)
                    _methodReturnsValue = Method.Signature.ReturnType.SignatureType != ElementType.Void;
                return _methodReturnsValue.Value;
            }
        }
    }
}
