/*
 * Emits one argument-free call to the imported EnsureCpuAffinityAssigned method at the start of
 * each method that has a sequence point index; every other hook is a no-op.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class CpuAffinityInstrumentationConcern : IInstrumentationConcern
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
            // Methods whose context has no sequence point index get no call at all.
            if (context.SequencePointIndex == null)
                return;

            // Marked before the call is appended so that the flag applies to the offset where the
            // call begins.
            context.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();

            context.ReplacementOperation.AppendInstruction(OpCodes.Call);
            context.ReplacementOperation.AppendInstructionOperand(context.ImportedRuntimeAssembly.EnsureCpuAffinityAssignedToken);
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
        /// Zero because nothing is pushed before the call this concern emits.
        /// </summary>
        public ushort MinimumStackSizeNeeded => 0;
    }
}
