namespace nCrunch.Compiler.Cil.Tables
{
    /// <summary>
    /// Flags of a File row (ECMA-335 II.23.1.6).
    /// </summary>
    public enum CilFileAttributes : uint
    {
        ContainsMetaData = 0x0000,
        ContainsNoMetaData = 0x0001
    }
}
