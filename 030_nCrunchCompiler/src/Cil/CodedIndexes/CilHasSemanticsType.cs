namespace nCrunch.Compiler.Cil.CodedIndexes
{
    /// <summary>
    /// Tag of a HasSemantics coded index, held in its low bit.
    /// </summary>
    public enum CilHasSemanticsType : uint
    {
        Event = 0,
        Property = 1
    }
}
