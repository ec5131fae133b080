namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a CustomAttributeType coded index, held in its low 3 bits; tags 0, 1 and 4 are unused.
    /// </summary>
    public enum CilCustomAttributeTypeType : uint
    {
        MethodDef = 2,
        MemberRef = 3
    }
}
