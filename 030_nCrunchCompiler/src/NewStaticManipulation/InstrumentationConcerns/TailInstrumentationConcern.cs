/*
 * Checks every instruction for the tail prefix; on finding one, it tells the instrumenter either
 * to switch to a simpler approach or to skip the rest of the method, depending on the constructor
 * flag. Every other instruction gets OK, and no code or stack is added.
 */
using nCrunch.Compiler.Cil;

namespace nCrunch.Compiler.NewStaticManipulation.InstrumentationConcerns
{
    public class TailInstrumentationConcern : IInstrumentationConcern
    {
        private bool _simpleInstrumentationRequired;
        private MethodInstrumentationContext _context;

        /// <summary>
        /// Passing true makes tail prefixes yield UseSimplerApproach; false makes them yield
        /// SkipRestOfMethod.
        /// </summary>
        public TailInstrumentationConcern(bool complexInstrumentation)
        {
            _simpleInstrumentationRequired = complexInstrumentation;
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

        public InstructionInstrumentationResult InstrumentCurrentInstruction()
        {
            if (_context.CurrentInstructionCode == OpCodes.Tail.Code)
                return _simpleInstrumentationRequired ? InstructionInstrumentationResult.UseSimplerApproach : InstructionInstrumentationResult.SkipRestOfMethod;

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
