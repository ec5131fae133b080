/*
 * Wraps the method body in a try/finally so that end-of-method code from sub-concerns runs however
 * the method exits. Each ret becomes a store of the return value into a lazily created local,
 * followed by a leave whose target is patched later. FinaliseMethod appends the sub-concerns'
 * final code and endfinally, then one exit block that reloads the local and returns.
 * CompleteMethodInstrumentation registers the finally clause and patches every leave. For instance
 * constructors on reference types, the try starts only after the base or same-type constructor
 * call.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using System.Linq;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class TryFinallyInstrumentationConcern : IInstrumentationConcern
    {
        private IInstrumentationConcern[] _subConcerns;
        protected MethodInstrumentationContext _context;
        /// <summary>
        /// Target offset of the shared exit block. It is only valid once FinaliseMethod has run.
        /// </summary>
        private uint _methodReturnOffset;
        /// <summary>
        /// A source offset relative to the first instruction. Null means the constructor call has
        /// not yet been passed.
        /// </summary>
        private uint? _tryStartSourceOffset;
        private ushort? _returnValueVariable;
        /// <summary>
        /// Null for void bodies, in which case no return local is stored or loaded.
        /// </summary>
        private CilTypeSignature? _methodBodyReturnType;
        private bool _passedConstructorInitialisation;

        public TryFinallyInstrumentationConcern(params IInstrumentationConcern[] subConcerns)
        {
            _subConcerns = subConcerns;
        }

        public void BeginTypeInstrumentation(CilTypeDefinition type)
        {
            for (int i = 0; i < _subConcerns.Length; i++)
            {
                _subConcerns[i].BeginTypeInstrumentation(type);
            }
        }

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            return true;
        }

        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            _context = context;
            _passedConstructorInitialisation = false;
            _methodBodyReturnType = _context.Method.BodyReturnType;
            _methodReturnOffset = 0;
            // Value-type members and non-constructors start the try at 0. Reference-type instance
            // constructors start at null until their base or same-type constructor call is found.
            _tryStartSourceOffset = context.ImplementedOnValueType || !context.IsInstanceConstructor ? 0 : null;
            _returnValueVariable = null;

            // Emits a debug-ignored nop as the very first replacement instruction, ahead of any
            // sub-concern output.
            _context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();
            _context.ReplacementOperation.AppendInstruction(OpCodes.Nop);

            for (int i = 0; i < _subConcerns.Length; i++)
            {
                _subConcerns[i].BeginMethodInstrumentation(context);
            }
        }

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
            for (int i = 0; i < _subConcerns.Length; i++)
            {
                _subConcerns[i].AddInitialInstructions(context);
            }
        }

        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            var highestResult = InstructionInstrumentationResult.OK;

            for (int i = 0; i < _subConcerns.Length; i++)
            {
                var result = _subConcerns[i].PreInstrumentCurrentInstruction();

                // Any result ranked above InstructionReplaced returns at once, so later
                // sub-concerns skip their pre-step for this instruction. Otherwise the highest
                // result wins.
                if (result > InstructionInstrumentationResult.InstructionReplaced)
                    return result;

                if (result > highestResult)
                    highestResult = result;
            }

            return highestResult;
        }

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            if (_tryStartSourceOffset == null)
            {
                if (_passedConstructorInitialisation)
                {
                    // Taken from the instruction after the constructor call, since the flag is set
                    // while visiting the call itself. A 5-byte call at relative offset 6 gives a
                    // try start of 11.
                    _tryStartSourceOffset = _context.CurrentInstruction.Address.Offset - _context.FirstInstructionOffset;
                }
                else
                {
                    if (isBaseOrLocalConstructorCall())
                        _passedConstructorInitialisation = true;
                }
            }

            var highestResult = InstructionInstrumentationResult.OK;

            for (int i = 0; i < _subConcerns.Length; i++)
            {
                var result = _subConcerns[i].InstrumentCurrentInstruction();

                if (result > highestResult)
                    highestResult = result;
            }

            // For ret, the sub-concerns' own result is discarded and InstructionReplaced is always
            // returned.
            if (_context.CurrentInstructionCode == OpCodes.Ret.Code)
            {
                _context.ReplacedInstructionNewDebugOffset = _context.ReplacementOperation.CurrentTargetOffset;

                // Saves the return value, because leave empties the evaluation stack and the exit
                // block reloads it.
                if (_methodBodyReturnType != null)
                {
                    _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
                    _context.ReplacementOperation.AppendInstructionOperand(getReturnValueVariable());
                }

                _context.ReplacementOperation.AppendInstruction(OpCodes.Leave);
                // Records where the 4-byte leave operand sits. The placeholder 0 is patched with
                // the exit offset in CompleteMethodInstrumentation.
                _context.ReturnRewritePositions.Add(_context.ReplacementOperation.CurrentTargetOffset);
                _context.ReplacementOperation.AppendInstructionOperand(0u);
                return InstructionInstrumentationResult.InstructionReplaced;
            }

            return highestResult;
        }

        private bool isBaseOrLocalConstructorCall()
        {
            // Only call or callvirt to an instance constructor counts. It must be declared on this
            // type (constructor chaining) or on its base type.
            if (!(_context.CurrentInstructionCode == OpCodes.Call.Code || _context.CurrentInstructionCode == OpCodes.Callvirt.Code))
                return false;

            var operandToken = _context.CurrentInstruction.GetOperandAsToken();

            switch (operandToken.TokenType)
            {
                case TokenType.Method:
                    var method = _context.Type.Module.MethodDefTable.GetRowByIndex(operandToken.TableIndex);

                    if (!method.IsInstanceConstructor)
                        return false;

                    // A MethodDef matches when its declaring type is this type. Otherwise it
                    // matches only a base type defined in this same module.
                    if (method.ResolveDeclaringType().TableRowIndex == _context.Type.TableRowIndex)
                        return true;

                    var baseTypeIndex = _context.Type.BaseTypeIndex;

                    if (baseTypeIndex.ScopeType != CilTypeDefOrRefIndexType.TypeDef)
                        return false;

                    return method.ResolveDeclaringType().TableRowIndex == baseTypeIndex.TableIndex;

                case TokenType.MemberRef:
                    var memberRef = _context.Type.Module.MemberRefTable.GetRowByIndex(operandToken.TableIndex);

                    if (!memberRef.IsInstanceConstructor)
                        return false;

                    var callReferenceType = memberRef.ReferencedType;

                    var typeReferenceIndex = _context.Type.BaseTypeIndex;

                    // A MemberRef is checked only against the base type index, matching both the
                    // coded index kind and the row.
                    return callReferenceType.ParentIsOfType(typeReferenceIndex.ScopeType) && callReferenceType.TableIndex == typeReferenceIndex.TableIndex;
            }

            return false;
        }

        public void FinaliseMethod()
        {
            // The try region ends here. The sub-concerns' final code that follows therefore
            // belongs to the finally handler.
            _context.MethodCodeEndOffset = _context.ReplacementOperation.CurrentTargetOffset;

            for (int i = 0; i < _subConcerns.Length; i++)
            {
                _subConcerns[i].FinaliseMethod();
            }

            _context.ReplacementOperation.AppendInstruction(OpCodes.Endfinally);

            // The exit block sits after endfinally and outside the handler. Every rewritten leave
            // targets it.
            _methodReturnOffset = _context.ReplacementOperation.CurrentTargetOffset;

            if (_methodBodyReturnType != null)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(getReturnValueVariable());
            }

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ret);
        }

        private ushort getReturnValueVariable()
        {
            // Created on first use. BeginMethodInstrumentation nulls the field, so each method
            // gets at most one return local.
            if (_returnValueVariable == null)
            {
                _returnValueVariable = _context.ReplacementOperation.AppendVariable(_methodBodyReturnType.Value);
            }

            return _returnValueVariable.Value;
        }

        public void CompleteMethodInstrumentation()
        {
            for (int i = 0; i < _subConcerns.Length; i++)
            {
                _subConcerns[i].CompleteMethodInstrumentation();
            }

            // Without a recorded end offset, FinaliseMethod did not run, so no handler is added.
            if (_context.MethodCodeEndOffset == null)
                return;

            // If no constructor call was ever passed, the try covers the whole body from the
            // start.
            if (_tryStartSourceOffset == null)
                _tryStartSourceOffset = 0;

            // Only nonzero source offsets need translating to target offsets; 0 stays at the
            // start, which is the leading nop.
            if (_tryStartSourceOffset.Value > 0)
                _tryStartSourceOffset = _context.ReplacementOperation.GetTargetInstructionOffsetFromSourceInstructionOffset(_tryStartSourceOffset.Value);

            // The try spans start to code end, and the handler spans code end to the exit block.
            // With start 0, end 120 and exit 140, the try length is 120 and the handler is 120
            // long 20.
            _context.ReplacementOperation.AddExceptionHandler(
                new CilAdjustedExceptionHandler(
                    CilExceptionHandlerType.FinallyClause,
                    _tryStartSourceOffset.Value,
                    _context.MethodCodeEndOffset.Value - _tryStartSourceOffset.Value,
                    _context.MethodCodeEndOffset.Value,
                    _methodReturnOffset - _context.MethodCodeEndOffset.Value,
                    0));

            for (int i = 0; i < _context.ReturnRewritePositions.Count; i++)
            {
                var normalReturnLoadPosition = _context.ReturnRewritePositions.RewritePositions[i];
                // Each leave operand is relative to the end of its 4 bytes. An operand at 50 with
                // the exit at 140 becomes 140 - 54 = 86.
                _context.ReplacementOperation.RewriteReplacementDataAtPosition(normalReturnLoadPosition, _methodReturnOffset - (normalReturnLoadPosition + 4));
            }
        }

        /// <summary>
        /// Requires at least one sub-concern, since Max over an empty array throws.
        /// </summary>
        public ushort MinimumStackSizeNeeded => _subConcerns.Max(c => c.MinimumStackSizeNeeded);
    }
}
