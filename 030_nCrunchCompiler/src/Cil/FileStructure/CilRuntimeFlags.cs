namespace nCrunch.Compiler.Cil.FileStructure
{
    /// <summary>
    /// Flags field of the CLI header (ECMA-335 II.25.3.3.1).
    /// </summary>
    [System.Flags]
    public enum CilRuntimeFlags : uint
    {
        ILOnly = 0x00000001,
        Requires32Bit = 0x00000002,
        StrongNameSigned = 0x00000008,
        NativeEntryPoint = 0x00000010,
        TrackDebugData = 0x00010000,
        Prefers32Bit = 0x00020000
    }
}
