/*
 * Gives the table that a custom attribute's Parent column points at, as the tag value read from
 * that coded index; the order matches the HasCustomAttribute row of CilCodedIndexLookup.
 */
namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a HasCustomAttribute coded index, held in its low 5 bits.
    /// </summary>
    public enum CilHasCustomAttributeParentType : uint
    {
        MethodDef = 0,
        Field = 1,
        TypeRef = 2,
        TypeDef = 3,
        Param = 4,
        InterfaceImpl = 5,
        MemberRef = 6,
        Module = 7,
        /// <summary>
        /// Tag 8 names the DeclSecurity table.
        /// </summary>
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
        MethodSpec = 21
    }
}
