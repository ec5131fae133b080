/*
 * Describes one pluggable concern in the newer instrumentation pass. It opts in per assembly, then
 * gets hooks at type, method and instruction level, and reports each instruction's outcome as an
 * InstructionInstrumentationResult.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public interface IInstrumentationConcern
    {
        bool CheckDoesApplyForAssembly(CilAssembly assembly);

        void BeginTypeInstrumentation(CilTypeDefinition type);

        void BeginMethodInstrumentation(MethodInstrumentationContext context);

        void AddInitialInstructions(MethodInstrumentationContext context);

        InstructionInstrumentationResult PreInstrumentCurrentInstruction();

        InstructionInstrumentationResult InstrumentCurrentInstruction();

        void FinaliseMethod();
        void CompleteMethodInstrumentation();

        ushort MinimumStackSizeNeeded { get; }
    }
}
