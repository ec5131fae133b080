/*
 * Names each metadata table by its number in the ECMA-335 table stream. Code such as
 * ReadTableIndex takes these values to know which table an index points into, so each value must
 * match its standard number exactly.
 */
namespace nCrunch.Compiler.Cil
{
    public enum CilTableId : byte
    {
        Module = 0,
        TypeRef = 1,
        TypeDef = 2,
        FieldPtr = 3,
        Field = 4,
        MethodPtr = 5,
        MethodDef = 6,
        ParamPtr = 7,
        Param = 8,
        InterfaceImpl = 9,
        MemberRef = 10,
        Constant = 11,
        CustomAttribute = 12,
        FieldMarshal = 13,
        DeclSecurity = 14,
        ClassLayout = 15,
        FieldLayout = 16,
        StandAloneSig = 17,
        EventMap = 18,
        EventPtr = 19,
        Event = 20,
        PropertyMap = 21,
        PropertyPtr = 22,
        Property = 23,
        MethodSemantics = 24,
        MethodImpl = 25,
        ModuleRef = 26,
        TypeSpec = 27,
        ImplMap = 28,
        FieldRVA = 29,

        /// <summary>
        /// Numbers 30 and 31 are unassigned, so the values jump here.
        /// </summary>
        Assembly = 32,
        AssemblyProcessor = 33,
        AssemblyOS = 34,
        AssemblyRef = 35,
        AssemblyRefProcessor = 36,
        AssemblyRefOS = 37,
        File = 38,
        ExportedType = 39,
        ManifestResource = 40,
        NestedClass = 41,
        GenericParam = 42,
        MethodSpec = 43,
        GenericParamConstraint = 44,

        /// <summary>
        /// From 48 on come the Portable PDB debugging tables; 45 to 47 are unassigned.
        /// </summary>
        Document = 48,
        MethodDebugInformation = 49,
        LocalScope = 50,
        LocalVariable = 51,
        LocalConstant = 52,
        ImportScope = 53,
        StateMachineMethod = 54,
        CustomDebugInformation = 55
    }
}
