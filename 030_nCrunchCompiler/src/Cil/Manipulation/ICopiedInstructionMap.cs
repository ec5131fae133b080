using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler.Cil.Manipulation
{
    /// <summary>
    /// Maps the instruction offsets of a method body before rewriting onto the offsets after it, and
    /// keeps the branch fix-ups that must be applied once every instruction has been placed.
    /// Offsets are relative to the start of the method's code.
    /// </summary>
    public interface ICopiedInstructionMap
    {
        uint SourceMethodCodeSize { get; }
        uint TargetMethodCodeSize { get; }

        void SetSourceMethodCodeSize(uint size);
        void MapSourceInstructionToTargetOffset(uint oldOffset, uint newOffset, uint newDebugOffset);
        uint GetTargetInstructionOffsetFromSourceInstructionOffset(uint sourceInstructionOffset);
        uint GetTargetDebugInstructionOffsetFromSourceInstructionOffset(uint sourceInstructionOffset);
        void StoreFixUp(CilInstruction sourceInstruction, uint targetInstructionBufferOffset);
        void FixUpInstructionReferences(CilManipulationBuffer methodBodyBuffer, uint codeStartPositionInSourceBuffer, uint codeStartPositionInTargetBuffer);
        void Reset();
    }
}
