namespace nCrunch.Compiler
{
    /// <summary>
    /// The processor architecture a process actually runs as. The values match those of
    /// EffectiveBuildProcessorArchitecture, which is cast to this enum by number.
    /// </summary>
    public enum EffectiveProcessorArchitecture
    {
        AnyCpu = 0,
        x86 = 1,
        x64 = 2,

        // Other spellings callers use.
        AnyCPU = AnyCpu,
        X86 = x86,
        X64 = x64
    }
}
