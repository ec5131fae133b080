namespace nCrunch.Compiler
{
    /// <summary>
    /// The processor architecture a project builds for, as MSBuild's PlatformTarget names it.
    /// </summary>
    public enum ProcessorArchitecture
    {
        AnyCPU,
        AnyCPU32BitPreferred,
        X86,
        X64,
        Arm,
        Arm64
    }
}
