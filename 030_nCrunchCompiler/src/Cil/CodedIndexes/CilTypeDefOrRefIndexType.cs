namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a TypeDefOrRef coded index (ECMA-335 II.24.2.6), held in its low 2 bits.
    /// </summary>
    public enum CilTypeDefOrRefIndexType : uint
    {
        TypeDef = 0,
        TypeRef = 1,
        TypeSpec = 2,

        // The names other callers use.
        Reference = TypeRef,
        TypeReference = TypeRef
    }
}
