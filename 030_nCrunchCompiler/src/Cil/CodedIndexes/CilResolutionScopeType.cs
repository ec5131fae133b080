namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a ResolutionScope coded index, held in its low 2 bits.
    /// </summary>
    public enum CilResolutionScopeType : uint
    {
        Module = 0,
        ModuleRef = 1,
        AssemblyRef = 2,
        TypeRef = 3
    }
}
