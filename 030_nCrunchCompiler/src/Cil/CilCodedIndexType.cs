namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// The 14 kinds of coded index, in the order of ECMA-335 II.24.2.6; the value is the slot in
    /// CilTableStructure.CodedIndexSizes.
    /// </summary>
    public enum CilCodedIndexType
    {
        TypeDefOrRef = 0,
        HasConstant = 1,
        HasCustomAttribute = 2,
        HasFieldMarshal = 3,
        HasDeclSecurity = 4,
        MemberRefParent = 5,
        HasSemantics = 6,
        MethodDefOrRef = 7,
        MemberForwarded = 8,
        Implementation = 9,
        CustomAttributeType = 10,
        ResolutionScope = 11,
        TypeOrMethodDef = 12,
        HasCustomDebugInformation = 13
    }
}
