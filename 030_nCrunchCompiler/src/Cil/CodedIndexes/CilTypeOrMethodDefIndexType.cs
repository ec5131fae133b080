namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a TypeOrMethodDef coded index, held in its low bit.
    /// </summary>
    public enum CilTypeOrMethodDefIndexType : uint
    {
        TypeDef = 0,
        MethodDef = 1
    }
}
