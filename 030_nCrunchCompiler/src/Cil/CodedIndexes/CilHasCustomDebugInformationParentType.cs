namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a HasCustomDebugInformation coded index (portable PDB): the HasCustomAttribute tags
    /// followed by the debug tables.
    /// </summary>
    public enum CilHasCustomDebugInformationParentType : uint
    {
        MethodDef = 0,
        Field = 1,
        TypeRef = 2,
        TypeDef = 3,
        Param = 4,
        InterfaceImpl = 5,
        MemberRef = 6,
        Module = 7,
        Permission = 8,
        Property = 9,
        Event = 10,
        StandAloneSig = 11,
        ModuleRef = 12,
        TypeSpec = 13,
        Assembly = 14,
        AssemblyRef = 15,
        File = 16,
        ExportedType = 17,
        ManifestResource = 18,
        GenericParam = 19,
        GenericParamConstraint = 20,
        MethodSpec = 21,
        Document = 22,
        LocalScope = 23,
        LocalVariable = 24,
        LocalConstant = 25,
        ImportScope = 26
    }
}
