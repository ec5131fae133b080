namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a MethodDefOrRef coded index, held in its low bit.
    /// </summary>
    public enum CilMethodDefOrRefType : uint
    {
        MethodDef = 0,
        MemberRef = 1
    }
}
