/*
 * Declares a per-method instrumentation strategy over Mono.Cecil: preparing a method,
 * restructuring it through an InstructionProcessor under a component id, and building IL
 * instructions to insert before existing ones.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.StaticManipulation
{
    public interface IInstrumentationStrategy
    {
        void InitiateMethodManipulation(MethodDefinition method);

        void ManipulateMethodStructure(MethodDefinition method, InstructionProcessor processor, int componentId);

        IList<Instruction> GetPreInstructionInstrumentation(ILProcessor ilProcessor, int componentId,
                                                            int coverageMarkerIndex);
    }
}
