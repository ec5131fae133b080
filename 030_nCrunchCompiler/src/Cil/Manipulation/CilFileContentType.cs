namespace nCrunch.Compiler.Cil.Manipulation
{
    /// <summary>
    /// What a manipulated file holds: a PE image, whose section headers are rebuilt, or bare
    /// metadata such as a portable PDB.
    /// </summary>
    public enum CilFileContentType
    {
        MainAssembly = 0,
        OtherCilBinary = 1
    }
}
