/*
 * Inserts a call to the runtime's EnsureStackSpaceExists helper at the start of every method that
 * has a sequence point index. The inserted call is marked as debug-ignored. Every other callback
 * does nothing and reports OK.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class StackOverflowCheckingInstrumentationConcern : IInstrumentationConcern
    {
        public void BeginTypeInstrumentation(CilTypeDefinition type)
        {
        }

        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            return true;
        }

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
            // Methods without a sequence point index receive no check at all.
            if (context.SequencePointIndex == null)
                return;

            // Marks the position before the inserted call, so that debugging does not map a
            // sequence point onto the injected code.
            context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();
            context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            context.ReplacementOperation.AppendInstructionOperand(context.ImportedRuntimeAssembly.EnsureStackSpaceExistsToken);
        }

        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
        }

        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public void CompleteMethodInstrumentation()
        {
        }

        public void FinaliseMethod()
        {
        }

        /// <summary>
        /// The inserted call pushes no arguments, so no extra stack is requested.
        /// </summary>
        public ushort MinimumStackSizeNeeded => 0;
    }
}
