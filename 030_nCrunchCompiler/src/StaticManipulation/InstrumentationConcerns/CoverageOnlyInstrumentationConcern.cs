/*
 * Adds a coverage marker call in front of every instruction that the context flags as the start of
 * a marked source line. The context is cached in BeginMethodInstrumentation and read by
 * InstrumentCurrentInstruction, so Begin must be called for a method before its instructions are
 * processed.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class CoverageOnlyInstrumentationConcern : IInstrumentationConcern
    {
        /// <summary>
        /// Replaced on each BeginMethodInstrumentation call; null until the first method begins.
        /// </summary>
        private MethodInstrumentationContext _context;

        public ushort MinimumStackSizeNeeded => 2;

        public void BeginTypeInstrumentation(CilTypeDefinition type)
        {
        }

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            return true;
        }

        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
            _context = context;
        }

        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            // Instructions that do not start a marked line get nothing added, so only line starts
            // carry a marker call.
            if (!_context.IsMarkedSourceLine)
                return InstructionInstrumentationResult.OK;

            // Pushes the component id and this line's marker index, the two arguments that make
            // MinimumStackSizeNeeded 2, then calls the imported coverage method.
            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ComponentId);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Ldc_I4);
            _context.ReplacementOperation.AppendInstructionOperand((uint)_context.CoverageMarkerIndex);

            _context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            _context.ReplacementOperation.AppendInstructionOperand(_context.ImportedRuntimeAssembly.MarkCodeCoverageMethodToken);

            return InstructionInstrumentationResult.OK;
        }

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
        }

        public void FinaliseMethod()
        {
        }

        public void CompleteMethodInstrumentation()
        {
        }
    }
}
