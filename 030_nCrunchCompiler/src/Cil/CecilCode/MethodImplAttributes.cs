namespace nCrunch.Compiler.Cil.CecilCode
{
    /// <summary>
    /// MethodDef ImplFlags (ECMA-335 II.23.1.11), with the runtime-async flag of newer runtimes that
    /// the package does not know.
    /// </summary>
    public enum MethodImplAttributes : ushort
    {
        IL = 0x0000,
        Native = 0x0001,
        OPTIL = 0x0002,
        Runtime = 0x0003,
        CodeTypeMask = 0x0003,
        Unmanaged = 0x0004,
        ManagedMask = 0x0004,
        NoInlining = 0x0008,
        ForwardRef = 0x0010,
        Synchronized = 0x0020,
        NoOptimization = 0x0040,
        PreserveSig = 0x0080,
        AggressiveInlining = 0x0100,
        AggressiveOptimization = 0x0200,
        InternalCall = 0x1000,
        Async = 0x2000
    }
}
