namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a HasConstant coded index, held in its low 2 bits.
    /// </summary>
    public enum CilHasConstantIndexType : uint
    {
        Field = 0,
        Param = 1,
        Property = 2
    }
}
