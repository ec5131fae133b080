/*
 * Instruments a method so each covered source line reports a marker with a start timestamp, and
 * the method always calls the runtime exit method from a finally block. BeginMethodInstrumentation
 * allocates the two tracking locals and AddInitialInstructions initialises them.
 * InstrumentCurrentInstruction emits a marker call per sequence point, through the base class and
 * AddInstructions, and turns every ret into a leave whose target is not yet known. FinaliseMethod
 * appends the finally block and the single real exit, and CompleteMethodInstrumentation registers
 * the try/finally region and patches each recorded leave operand. The calls must come in that
 * order, because later steps read the offsets and local indices that earlier ones stored.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler.NewStaticManipulation.InstrumentationConcerns
{
    public class PerformanceTrackingInstrumentationConcern : PrimaryInstrumentationConcern
    {
        /// <summary>
        /// Local slot of the I4 start timestamp; its address is passed to every marker call and to
        /// the exit call.
        /// </summary>
        private ushort _startTimeStampLocationStackLocationIndex;
        /// <summary>
        /// Local slot of the U4 finalisation flag; marker calls receive its address, while the exit
        /// call receives its value.
        /// </summary>
        private ushort _didSignalFinalisationLocationStackLocationIndex;
        /// <summary>
        /// Target offset just after the endfinally, where the shared exit code (optional ldloc,
        /// then ret) begins; every rewritten leave jumps here.
        /// </summary>
        private uint _exitCodeStartPosition;
        /// <summary>
        /// Start of the protected region: 0 is the start of the rewritten body, and null means it
        /// is still waiting for the primary constructor call. Until CompleteMethodInstrumentation,
        /// a non-zero value is a source offset relative to the first instruction, not a target
        /// offset.
        /// </summary>
        private uint? _startTimeStampTargetWriteLocation;
        /// <summary>
        /// Created lazily, so methods that return void or contain no ret get no extra local.
        /// </summary>
        private ushort? _returnValueLocationIndex;
        private bool _methodReturnsValue;
        /// <summary>
        /// Set once the base or this constructor call has been seen, so the next instruction's
        /// offset becomes the try start.
        /// </summary>
        private bool _markedReturnAddressAlready;

        public override void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            base.BeginMethodInstrumentation(context);

            _markedReturnAddressAlready = false;
            _methodReturnsValue = _context.Method.Signature.ReturnType.SignatureType != ElementType.Void;
            _exitCodeStartPosition = _startTimeStampLocationStackLocationIndex = _didSignalFinalisationLocationStackLocationIndex = 0;
            // Instance constructors of reference types get null, so the try start is fixed later
            // in InstrumentCurrentInstruction; every other method is protected from offset 0.
            _startTimeStampTargetWriteLocation = context.ImplementedOnValueType || !context.IsInstanceConstructor ? (uint?) 0 : null;
            _returnValueLocationIndex = null;

            // The leading nop is hidden from the debugger, and both locals are added before any
            // original code is copied.
            _context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();
            _context.ReplacementOperation.AppendInstruction(OpCodes.Nop);
            _startTimeStampLocationStackLocationIndex = _context.ReplacementOperation.AppendVariable(ElementType.I4);
            _didSignalFinalisationLocationStackLocationIndex = _context.ReplacementOperation.AppendVariable(ElementType.U4);
        }

        public override void AddInitialInstructions(MethodInstrumentationContext context)
        {
            _context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();

            // Stores -1 as the initial timestamp and 0 as the flag before any marker call can see
            // them.
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4_M1);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
            _context.ReplacementOperation.AppendInstructionOperand(_startTimeStampLocationStackLocationIndex);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4_0);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
            _context.ReplacementOperation.AppendInstructionOperand(_didSignalFinalisationLocationStackLocationIndex);
        }

        public override InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            // Trace for a reference-type constructor: at the base constructor call the flag is
            // set, and on the next instruction, say at source offset 7 from the body start, the
            // try start becomes 7 and never changes again.
            if (!_startTimeStampTargetWriteLocation.HasValue)
            {
                if (_markedReturnAddressAlready)
                    _startTimeStampTargetWriteLocation = _context.CurrentInstruction.Address.Offset - _firstInstructionOffset;
                else if (CurrentInstructionIsPrimaryConstructorCall())
                    _markedReturnAddressAlready = true;
            }

            // The base class emits the marker call ahead of this instruction whenever a new
            // sequence point starts.
            var result = base.InstrumentCurrentInstruction();

            if (_context.CurrentInstructionCode == OpCodes.Ret.Code)
            {
                // Records where the replacement for this ret begins in the target code.
                _context.ReplacedInstructionOffset = _context.ReplacementOperation.CurrentTargetOffset;

                if (_methodReturnsValue)
                {
                    // The return value is on the stack at ret; leave empties the evaluation stack,
                    // so it is saved in a local that FinaliseMethod reloads before the real ret.
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
                    _context.ReplacementOperation.AppendInstructionOperand(GetReturnValueLocationStackIndex());
                }

                // Each ret becomes a long-form leave so the finally block runs; its 4-byte operand
                // is written as 0, and its position is recorded for patching.
                _context.ReplacementOperation.AppendInstruction(OpCodes.Leave);
                _context.ReturnRewritePositions.Add(_context.ReplacementOperation.CurrentTargetOffset);
                _context.ReplacementOperation.AppendInstructionOperand(0u);

                return InstructionInstrumentationResult.InstructionReplaced;
            }

            return result;
        }

        /// <summary>
        /// True when the current call or callvirt targets an instance constructor of this type or
        /// of its base type; a MethodDef operand can match either, while a MemberRef operand can
        /// only match the base type.
        /// </summary>
        private bool CurrentInstructionIsPrimaryConstructorCall()
        {
            if (_context.CurrentInstructionCode != OpCodes.Call.Code && _context.CurrentInstructionCode != OpCodes.Callvirt.Code)
                return false;

            var operand = _context.CurrentInstruction.GetOperandAsToken();
            switch (operand.TokenType)
            {
                case TokenType.Method:
                    {
                        var operandMethod = _context.Type.Module.MethodDefTable.GetRowByIndex(operand.TableIndex);
                        if (!operandMethod.IsInstanceConstructor)
                            return false;

                        // This compares the constructor's declaring TypeDef row index with the type's TypeDef row index.
                        if (operandMethod.ResolveDeclaringType().TableRowIndex == _context.Type.TableRowIndex)
                            return true;

                        var baseType = _context.Type.BaseTypeIndex;
                        // A base type that is not a TypeDef in this module cannot declare a
                        // MethodDef constructor.
                        if (baseType.ScopeType != TableType.TypeDef)
                            return false;

                        var declaringType = operandMethod.ResolveDeclaringType();
                        return declaringType.TableRowIndex == baseType.TableIndex;
                    }
                case TokenType.MemberRef:
                    {
                        var memberRef = _context.Type.Module.MemberRefTable.GetRowByIndex(operand.TableIndex);
                        if (!memberRef.IsInstanceConstructor)
                            return false;

                        // For a MemberRef, the referenced parent must be of the same table kind as
                        // the base type index and have the same row.
                        var operation = memberRef.ReferencedType;
                        var baseType = _context.Type.BaseTypeIndex;
                        return operation.ParentIsOfType(baseType.ScopeType) && operation.TableIndex == baseType.TableIndex;
                    }
            }

            return false;
        }

        public override void FinaliseMethod()
        {
            // The try region ends and the finally handler starts at the current target offset.
            _context.MethodCodeEndOffset = _context.ReplacementOperation.CurrentTargetOffset;

            _context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();
            // The finally block passes the component id, the timestamp's address and the flag's
            // value to the runtime exit method.
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(_startTimeStampLocationStackLocationIndex);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
            _context.ReplacementOperation.AppendInstructionOperand(_didSignalFinalisationLocationStackLocationIndex);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.ExitMethodMethodToken);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Endfinally);

            // Code from here on lies outside the protected region.
            _exitCodeStartPosition = _context.ReplacementOperation.CurrentTargetOffset;

            if (_methodReturnsValue)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(GetReturnValueLocationStackIndex());
            }

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ret);
        }

        private ushort GetReturnValueLocationStackIndex()
        {
            if (!_returnValueLocationIndex.HasValue)
            {
                _returnValueLocationIndex = _context.ReplacementOperation.AppendVariable(_context.Method.Signature.ReturnType);
            }

            return _returnValueLocationIndex.Value;
        }

        public override void CompleteMethodInstrumentation()
        {
            if (!_context.MethodCodeEndOffset.HasValue)
                return;

            // If no primary constructor call was found, the whole body from offset 0 is protected.
            if (!_startTimeStampTargetWriteLocation.HasValue)
                _startTimeStampTargetWriteLocation = 0;
            // Zero is already a valid target offset; any other value is still a source offset and
            // must be mapped into the rewritten body.
            if (_startTimeStampTargetWriteLocation.Value > 0)
                _startTimeStampTargetWriteLocation = _context.ReplacementOperation.GetTargetInstructionOffsetFromSourceInstructionOffset(_startTimeStampTargetWriteLocation.Value);

            // Worked case: try start 0, code end 120 and exit start 135 give a try of length 120
            // and a handler at 120 of length 15.
            _context.ReplacementOperation.AddExceptionHandler(new CilAdjustedExceptionHandler(
                CilExceptionHandlerType.Finally,
                _startTimeStampTargetWriteLocation.Value,
                _context.MethodCodeEndOffset.Value - _startTimeStampTargetWriteLocation.Value,
                _context.MethodCodeEndOffset.Value,
                _exitCodeStartPosition - _context.MethodCodeEndOffset.Value,
                0));

            // A branch operand is relative to the next instruction, which starts right after the
            // 4-byte operand; a leave operand at 100 with exit code at 135 gets 135 - 104 = 31.
            for (var i = 0; i < _context.ReturnRewritePositions.Count; ++i)
            {
                var writePosition = _context.ReturnRewritePositions.RewritePositions[i];
                _context.ReplacementOperation.RewriteReplacementDataAtPosition(writePosition, _exitCodeStartPosition - (writePosition + 4));
            }
        }

        protected override void AddInstructions(int coverageMarkerIndex)
        {
            // Marker call arguments: component id, marker index of the source line, and the
            // addresses of the timestamp and flag locals.
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand((uint)coverageMarkerIndex);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(_startTimeStampLocationStackLocationIndex);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(_didSignalFinalisationLocationStackLocationIndex);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.MarkTestLineStartMethodToken);
        }

        /// <summary>
        /// Matches the four values AddInstructions pushes before its call.
        /// </summary>
        public override ushort MinimumStackSizeNeeded
        {
            get { return 4; }
        }
    }
}
