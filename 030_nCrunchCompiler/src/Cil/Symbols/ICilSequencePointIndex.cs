using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler.Cil.Symbols
{
    /// <summary>
    /// Holds the sequence points of one method at a time, looked up by instruction offset.
    /// </summary>
    public interface ICilSequencePointIndex
    {
        bool TryIndexMethodSequencePoints(CilMethodBody methodBody, uint methodTableRowIndex);
        CilSequencePoint GetSequencePoint(uint instructionOffset);
    }
}
