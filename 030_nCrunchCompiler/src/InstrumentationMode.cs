/*
 * Names the three instrumentation modes a caller can choose between.
 */
namespace nCrunch.Compiler
{
    public enum InstrumentationMode
    {
        Default,
        Legacy,
        Optimised
    }
}
