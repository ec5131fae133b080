/*
 * Watches for the tail. prefix and reports how the enclosing method must be handled. Under complex
 * instrumentation it asks for the simpler approach; otherwise it abandons instrumentation for the
 * rest of the method. It never emits code or needs stack space.
 */
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public class TailInstrumentationConcern : IInstrumentationConcern
    {
        private readonly bool _complexInstrumentation;
        private MethodInstrumentationContext _context;

        public TailInstrumentationConcern(bool complexInstrumentation)
        {
            _complexInstrumentation = complexInstrumentation;
        }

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

        public void AddInitialInstructions(MethodInstrumentationContext context)
        {
        }

        public InstructionInstrumentationResult PreInstrumentCurrentInstruction()
        {
            return InstructionInstrumentationResult.OK;
        }

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            // A tail. prefix must be followed immediately by its call and a ret. Rewriting that
            // ret, as TryFinallyInstrumentationConcern does with stloc and leave, would break the
            // sequence, so tail-calling methods are not instrumented normally.
            if (_context.CurrentInstructionCode == OpCodes.Tail.Code)
            {
                // Complex mode can retry with a simpler scheme. Simple mode has no fallback, so it
                // skips the rest of the method.
                if (_complexInstrumentation)
                    return InstructionInstrumentationResult.UseSimplerApproach;

                return InstructionInstrumentationResult.SkipRestOfMethod;
            }

            return InstructionInstrumentationResult.OK;
        }

        public void FinaliseMethod()
        {
        }

        public void CompleteMethodInstrumentation()
        {
        }

        public ushort MinimumStackSizeNeeded => 0;
    }
}
