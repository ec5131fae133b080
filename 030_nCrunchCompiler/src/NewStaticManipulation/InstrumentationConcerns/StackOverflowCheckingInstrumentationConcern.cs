/*
 * Prepends a call to the runtime's EnsureStackSpaceExists method to each method that has a
 * sequence point index. It does nothing per instruction or at the end, and needs no extra stack
 * because it pushes no arguments.
 */
using nCrunch.Compiler.Cil;

namespace nCrunch.Compiler.NewStaticManipulation.InstrumentationConcerns
{
    public class StackOverflowCheckingInstrumentationConcern : IInstrumentationConcern
    {
        public bool CheckDoesApplyForAssembly(CilAssembly assembly)
        {
            return true;
        }

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
            // Methods without a sequence point index get no check.
            if (context.SequencePointIndex == null)
                return;

            context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();
            context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            context.ReplacementOperation.AppendInstructionOperand(context.ImportedRuntimeAssembly.EnsureStackSpaceExistsToken);
        }

        public void BeginMethodInstrumentation(MethodInstrumentationContext context)
        {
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

        public ushort MinimumStackSizeNeeded => 0;
    }
}
