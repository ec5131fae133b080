namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    /// <summary>
    /// Flags of an Assembly or AssemblyRef row (ECMA-335 II.23.1.2).
    /// </summary>
    [System.Flags]
    public enum CilAssemblyAttributes : uint
    {
        None = 0x0000,
        PublicKey = 0x0001,
        Retargetable = 0x0100,
        WindowsRuntime = 0x0200,
        DisableJitCompileOptimizer = 0x4000,
        EnableJitCompileTracking = 0x8000
    }
}
