/*
 * Brackets marked source lines with timing calls into the runtime. BeginMethodInstrumentation adds
 * two locals per method, and AddInitialInstructions sets them to -1 and 0. Each marked line then
 * calls a line-start method with the component id, the marker index and the addresses of both
 * locals. FinaliseMethod appends one line-end call that takes the marker local's address and the
 * tick local's value. When the method has an outer RDI scope, RDI is enabled and control-flow
 * lines exist, both calls switch to control-flow variants that also carry scope ids.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class PerformanceTrackingInstrumentationConcern : IInstrumentationConcern
    {
        /// <summary>
        /// Index of an I4 local added per method. It is set to -1 at method start and passed by
        /// address to every line-start call and to the line-end call, so the callee can update it.
        /// </summary>
        public ushort ExistingCoverageMarkerIndexVariable;
        /// <summary>
        /// Index of a U4 local set to 0 at method start; line-start calls receive its address,
        /// while the line-end call receives its current value.
        /// </summary>
        public ushort ExistingTickCountVariable;

        protected MethodInstrumentationContext _context;

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            return true;
        }

        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            _context = context;

            // Each call appends two fresh locals to the replacement, so these indexes are valid
            // only for the method currently being instrumented.
            ExistingCoverageMarkerIndexVariable = _context.ReplacementOperation.AppendVariable(CecilCode.ElementType.I4);
            ExistingTickCountVariable = _context.ReplacementOperation.AppendVariable(CecilCode.ElementType.U4);
        }

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
            // Uses the cached _context rather than the parameter, so BeginMethodInstrumentation
            // must already have run for this method.
            _context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();

            // Both locals are initialised here, before any marked line's start call reads them
            // through their addresses.
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4_M1);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
            _context.ReplacementOperation.AppendInstructionOperand(ExistingCoverageMarkerIndexVariable);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4_0);
            _context.ReplacementOperation.AppendInstruction(OpCodes.Stloc);
            _context.ReplacementOperation.AppendInstructionOperand(ExistingTickCountVariable);
        }

        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            if (!_context.IsMarkedSourceLine)
                return InstructionInstrumentationResult.OK;

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand((uint)_context.CoverageMarkerIndex);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(ExistingCoverageMarkerIndexVariable);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(ExistingTickCountVariable);

            // The control-flow variant is chosen only when the method has an outer scope id, RDI
            // is not disabled for it and the output has control-flow lines. FinaliseMethod repeats
            // the same test, and the two must stay identical so that a line start and its end use
            // matching variants.
            if (_context.RdiOuterScopeTransientId != null && !_context.RdiDisabledForMethod && _context.Output.RdiStructure.ControlFlowLines != null)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.RdiOuterScopeTransientId.Value);

                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.RdiCurrentScopeTransientId);

                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
                _context.ReplacementOperation.AppendInstructionOperand(_context.RdiExistingScopeTransientIdVariable);

                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.MarkTestLineStartWithControlFlowMethodToken);
            }
            else
            {
                // Plain variant: only the four arguments pushed above.
                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.MarkTestLineStartMethodToken);
            }

            return InstructionInstrumentationResult.OK;
        }

        /// <summary>
        /// Appends the line-end call at the current offset, after all the method's instructions. It
        /// pushes three arguments, plus two more in the control-flow variant, where the scope id
        /// local is passed by value rather than by address.
        /// </summary>
        public void FinaliseMethod()
        {
            _context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloca);
            _context.ReplacementOperation.AppendInstructionOperand(ExistingCoverageMarkerIndexVariable);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
            _context.ReplacementOperation.AppendInstructionOperand(ExistingTickCountVariable);

            if (_context.RdiOuterScopeTransientId != null && !_context.RdiDisabledForMethod && _context.Output.RdiStructure.ControlFlowLines != null)
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
                _context.ReplacementOperation.AppendInstructionOperand(_context.RdiOuterScopeTransientId.Value);

                _context.ReplacementOperation.AppendInstruction(OpCodes.Ldloc);
                _context.ReplacementOperation.AppendInstructionOperand(_context.RdiExistingScopeTransientIdVariable);

                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.MarkTestLineEndWithControlFlowMethodToken);
            }
            else
            {
                _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
                _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.MarkTestLineEndMethodToken);
            }
        }

        public void CompleteMethodInstrumentation()
        {
        }

        public void BeginTypeInstrumentation(CilTypeDefinition type)
        {
        }

        /// <summary>
        /// The control-flow start call pushes seven arguments, so seven are declared
        /// here.
        /// </summary>
        public ushort MinimumStackSizeNeeded => 7;
    }
}
