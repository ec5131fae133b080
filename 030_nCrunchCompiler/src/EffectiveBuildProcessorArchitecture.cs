namespace nCrunch.Compiler
{
    /// <summary>
    /// The processor architecture configured for builds; Default leaves it to the build engine.
    /// </summary>
    public enum EffectiveBuildProcessorArchitecture
    {
        Default = 0,
        X86 = 1,
        X64 = 2
    }
}
