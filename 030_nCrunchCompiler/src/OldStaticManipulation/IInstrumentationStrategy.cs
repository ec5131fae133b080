/*
 * Strategy hooks for the older Mono.Cecil pass: set up a method, reshape its structure, and build
 * instructions to insert for a component and coverage marker.
 */
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation
{
    public interface IInstrumentationStrategy
    {
        void InitiateMethodManipulation(MethodDefinition method);
        void ManipulateMethodStructure(MethodDefinition method, InstructionProcessor processor, int componentId);
        IList<Instruction> GetPreInstructionInstrumentation(ILProcessor ilProcessor, int componentId, int coverageMarkerIndex);
    }
}
