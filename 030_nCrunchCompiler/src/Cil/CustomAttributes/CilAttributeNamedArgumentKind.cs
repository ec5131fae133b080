namespace nCrunch.Compiler.Cil.CustomAttributes
{
    /// <summary>
    /// Marks a named custom attribute argument as a field or a property (ECMA-335 II.23.3).
    /// </summary>
    public enum CilAttributeNamedArgumentKind : byte
    {
        Field = 0x53,
        Property = 0x54
    }
}
