namespace nCrunch.Compiler.Cil.Types
{
    /// <summary>
    /// Tag of an Implementation coded index, held in its low 2 bits.
    /// </summary>
    public enum CilImplementationIndexType : uint
    {
        File = 0,
        AssemblyRef = 1,
        ExportedType = 2
    }
}
