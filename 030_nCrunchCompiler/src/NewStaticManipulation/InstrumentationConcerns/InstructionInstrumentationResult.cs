/*
 * Outcomes returned by a concern's two per-instruction hooks, from OK to CannotInstrument.
 */
namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public enum InstructionInstrumentationResult
    {
        OK,
        Continue,
        InstructionReplaced,
        SkipRestOfMethod,
        CannotInstrument,
        UseSimplerApproach
    }
}
