/*
 * Three overall outcomes of an instrumentation attempt in the newer namespace.
 */
namespace nCrunch.Compiler.NewStaticManipulation
{
    public enum InstrumentationResult
    {
        Success,
        UseSimplerApproach,
        CannotInstrument
    }
}
