namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a MemberRefParent coded index, held in its low 3 bits.
    /// </summary>
    public enum CilMemberRefParentType : uint
    {
        TypeDef = 0,
        TypeRef = 1,
        ModuleRef = 2,
        MethodDef = 3,
        TypeSpec = 4
    }
}
