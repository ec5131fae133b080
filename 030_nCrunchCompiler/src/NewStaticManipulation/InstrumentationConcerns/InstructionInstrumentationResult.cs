namespace nCrunch.Compiler.NewStaticManipulation.InstrumentationConcerns
{
    /// <summary>
    /// Later values stop or downgrade instrumentation of the current method.
    /// </summary>
    public enum InstructionInstrumentationResult
    {
        OK,
        InstructionReplaced,
        SkipRestOfMethod,
        CannotInstrument,
        UseSimplerApproach
    }
}
