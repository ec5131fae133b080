/*
 * Metadata token prefixes, where a token is its table number in the top byte plus a row number in
 * the low three bytes; for example, 0x06000012 is MethodDef row 0x12.
 */
namespace nCrunch.Compiler.Cil.CecilCode
{
    /// <summary>
    /// The table part (high byte) of a metadata token.
    /// </summary>
    public enum TokenType : uint
    {
        Module = 0x00000000,
        TypeRef = 0x01000000,
        TypeDef = 0x02000000,
        Field = 0x04000000,
        Method = 0x06000000,
        Param = 0x08000000,
        InterfaceImpl = 0x09000000,
        MemberRef = 0x0a000000,
        CustomAttribute = 0x0c000000,
        Permission = 0x0e000000,
        Signature = 0x11000000,
        Event = 0x14000000,
        Property = 0x17000000,
        ModuleRef = 0x1a000000,
        TypeSpec = 0x1b000000,
        Assembly = 0x20000000,
        AssemblyRef = 0x23000000,
        File = 0x26000000,
        ExportedType = 0x27000000,
        ManifestResource = 0x28000000,
        GenericParam = 0x2a000000,
        MethodSpec = 0x2b000000,
        /// <summary>
        /// This is not a table: the low bytes are an offset into the #US user-string heap.
        /// </summary>
        String = 0x70000000
    }
}
